/*
 * Runs the setup: a first argument of --install-all, in any letter case, installs into every
 * supported AutoCAD with no window, and anything else opens the setup form.
 */
using System;
using System.Windows.Forms;

namespace ChemToolboxSetup
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // 企业静默部署：安装程序 --install-all
            if (args != null && args.Length > 0
                && string.Equals(args[0], "--install-all", StringComparison.OrdinalIgnoreCase))
            {
                // Its return count is not used, and an exception from any install escapes Main.
                SetupEngine.InstallAllSupported();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }
    }
}
