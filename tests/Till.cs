using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace POSUpdate.Tests
{
    /// <summary>
    /// A till laid out by layout.sh in a temporary folder, where POSUpdate.exe runs as a process.
    /// </summary>
    sealed class Till : IDisposable
    {
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "posupdate-" + Guid.NewGuid().ToString("N"));

        public Till()
        {
            Exec("bash", Path.Combine(Root, "layout.sh") + " " + Dir, null).WaitForExit();
        }

        public string Install
        {
            get { return Path.Combine(Dir, "install"); }
        }

        public string Log
        {
            get
            {
                string file = Path.Combine(Install, "log", "POSStart" + DateTime.Today.ToString("yyyyMMdd") + ".txt");
                return File.Exists(file) ? File.ReadAllText(file, Encoding.GetEncoding("GB2312")) : string.Empty;
            }
        }

        /// <summary>
        /// Runs POSUpdate.exe, clicks the button named in the dialog it shows (null: none) and waits for it to end.
        /// </summary>
        public void Run(string args, string button)
        {
            Process updater = Exec("mono", "POSUpdate.exe " + args, Install);
            if (button != null)
            {
                Exec("timeout", "30 xdotool search --sync --onlyvisible --name ^" + button + "$ mousemove --window %1 10 10 click 1", null).WaitForExit();
            }
            Assert.True(updater.WaitForExit(60000), "POSUpdate.exe did not end");
        }

        static Process Exec(string file, string args, string dir)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = dir ?? string.Empty };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        public void Dispose()
        {
            Exec("pkill", "-f " + Dir, null).WaitForExit();
            Directory.Delete(Dir, true);
        }
    }
}
