// Remplaçant du programme d'installation de SolveTro (setup.exe), que ce projet n'a pas.
// Appelé par l'installateur avec /allusers ou /currentuser, /S, puis /D=<dossier> : il copie son
// propre exe sous <dossier>\SolveTro.exe et crée les raccourcis SolveTro.lnk du Bureau et du menu
// Programmes de la portée choisie. Il ne demande aucune élévation. Lancé sans /D=, comme le
// SolveTro.exe installé, il dit seulement qui il est et d'où il s'exécute.
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace SolveTro.Setup
{
    public static class Programme
    {
        const string NOM = "SolveTro";

        [STAThread]
        public static int Main(string[] args)
        {
            string moi = Assembly.GetExecutingAssembly().Location;
            // /D= vient en dernier et sans guillemets : le dossier est tout le reste de la ligne,
            // espaces compris.
            string ligne = Environment.CommandLine;
            int d = ligne.IndexOf(" /D=");
            if (d < 0)
            {
                MessageBox.Show(Path.GetFileName(moi) + " : remplaçant du logiciel " + NOM
                    + ", lancé depuis " + Path.GetDirectoryName(moi), NOM);
                return 0;
            }
            string dossier = ligne.Substring(d + 4).Trim();
            bool tous = Array.IndexOf(args, "/allusers") >= 0;
            try
            {
                Directory.CreateDirectory(dossier);
                string exe = Path.Combine(dossier, NOM + ".exe");
                File.Copy(moi, exe, true);
                // Les mêmes dossiers que ceux où l'installateur retire les raccourcis décochés.
                Raccourci(Environment.GetFolderPath(tous
                    ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory), exe, dossier);
                Raccourci(Environment.GetFolderPath(tous
                    ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs), exe, dossier);
                return 0;
            }
            catch (Exception e)
            {
                // Par exemple /allusers sans droits d'administrateur, ou pas de COM (Mono).
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        static void Raccourci(string dans, string cible, string dossier)
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            dynamic lien = shell.CreateShortcut(Path.Combine(dans, NOM + ".lnk"));
            lien.TargetPath = cible;
            lien.WorkingDirectory = dossier;
            lien.Save();
        }
    }
}
