/*
 * Runs a WPF application around one Fenetre window, and passes any non-empty KLAB_INST_TEST value
 * to CaptureEtTest.
 */
using System;
using System.Windows;

namespace SolveTro
{
    public static class Programme
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application();
            var f = new Fenetre();
            string test = Environment.GetEnvironmentVariable("KLAB_INST_TEST");
            if (!string.IsNullOrEmpty(test))
            {
                // Hooked to Loaded so CaptureEtTest runs only once the window has loaded, not
                // before Run starts.
                f.Loaded += delegate { f.CaptureEtTest(test); };
            }
            app.Run(f);
        }
    }
}
