/*
 * Starts the updater form with a trimmed server URL when exactly one non-blank command-line
 * argument is given. Any other argument count, or a blank argument, passes an empty string, which
 * FrmMain treats as version-check mode.
 */
using System;
using System.Windows.Forms;

namespace POSUpdate
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string parentUrl = string.Empty;
            if (args != null && args.Length == 1)
            {
                if (string.IsNullOrEmpty(args[0]))
                {
                    args[0] = string.Empty;
                }
                if (args[0].Trim() != string.Empty)
                {
                    parentUrl = args[0].Trim();
                }
            }
            else
            {
                parentUrl = string.Empty;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmMain(parentUrl));
        }
    }
}
