using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace SolveTro.Tests
{
    public class RessourcesTests
    {
        // Les noms que Fenetre passe à Res.
        static readonly string[] NOMS = { "infos.txt", "contrat-licence.txt", "icone.png", "logo.png",
                                          "sora-400.ttf", "sora-600.ttf", "sora-700.ttf", "mono-400.ttf", "setup.exe" };

        [Fact]
        public void LInstallateurEmbarqueSesRessources()
        {
            // Res lit les ressources de l'assembly de l'installateur, comme au démarrage.
            Assembly a = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SolveTro.Installation.exe"));
            foreach (string n in NOMS)
                using (Stream s = a.GetManifestResourceStream(n))
                {
                    Assert.True(s != null && s.Length > 0, n);
                }

            // Lu comme le lit le constructeur de Fenetre.
            using (StreamReader infos = new StreamReader(a.GetManifestResourceStream("infos.txt")))
            {
                Assert.NotEmpty(infos.ReadLine().Trim());
                Assert.True(long.Parse(infos.ReadLine().Trim()) > 0);
            }

            // Un octet qui n'est pas de l'UTF-8 fait échouer la lecture.
            using (StreamReader flux = new StreamReader(a.GetManifestResourceStream("contrat-licence.txt"),
                new UTF8Encoding(false, true)))
            {
                string[] lignes = flux.ReadToEnd().Split('\n');
                Assert.Contains(lignes.Skip(1), l => l.StartsWith("Article "));
            }
        }
    }
}
