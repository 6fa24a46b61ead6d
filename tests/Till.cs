using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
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
        readonly StringBuilder _requests = new StringBuilder();

        public Till()
        {
            Exec("bash", Path.Combine(Root, "layout.sh") + " " + Dir, null).WaitForExit();
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string xml = File.ReadAllText(Installed("Application.xml"));
            File.WriteAllText(Installed("Application.xml"), Regex.Replace(xml, @":\d+/", ":" + ((IPEndPoint)free.LocalEndpoint).Port + "/"));
            free.Stop();
        }

        public string Install
        {
            get { return Path.Combine(Dir, "install"); }
        }

        public string Url
        {
            get { return Regex.Match(File.ReadAllText(Installed("Application.xml")), "<ServerUrl>(.*)</ServerUrl>").Groups[1].Value; }
        }

        /// <summary>
        /// What the server stand-in printed of the requests it answered.
        /// </summary>
        public string Requests
        {
            get { lock (_requests) return _requests.ToString(); }
        }

        public string Log
        {
            get
            {
                string file = Path.Combine(Install, "log", "POSStart" + DateTime.Today.ToString("yyyyMMdd") + ".txt");
                return File.Exists(file) ? File.ReadAllText(file, Encoding.GetEncoding("GB2312")) : string.Empty;
            }
        }

        public string Installed(string name)
        {
            return Path.Combine(Install, name);
        }

        public string Served(string name)
        {
            return Path.Combine(Dir, "www", "POS", name);
        }

        /// <summary>
        /// Starts the server stand-in on Application.xml's address, serving the folder www.
        /// </summary>
        public void Serve()
        {
            Process server = Exec("mono", Path.Combine(Root, "out", "server", "PosServer.exe") + " " + Url + " " + Path.Combine(Dir, "www"), null, true);
            server.OutputDataReceived += (sender, e) => { lock (_requests) _requests.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            Assert.True(SpinWait.SpinUntil(() => Requests.Contains("listening"), 20000), "the server stand-in did not start");
        }

        /// <summary>
        /// Runs POSUpdate.exe, clicks the button named in the dialog it shows (null: none) and waits for it to end.
        /// </summary>
        public void Run(string args, string button)
        {
            Process updater = Exec("mono", "POSUpdate.exe " + args, Install);
            if (button != null)
            {
                Assert.True(Xdotool("search --onlyvisible --name ^" + button + "$ mousemove --window %1 10 10 click 1"), "no button " + button);
            }
            Assert.True(updater.WaitForExit(60000), "POSUpdate.exe did not end: " + Log);
        }

        /// <summary>
        /// Whether a window of that title is shown within 30 seconds.
        /// </summary>
        public static bool Shows(string title)
        {
            return Xdotool("search --onlyvisible --name \"^" + title + "$\"");
        }

        /// <summary>
        /// Runs xdotool until it finds its window, at most 30 seconds (a window that closes meanwhile can fail a try).
        /// </summary>
        static bool Xdotool(string args)
        {
            for (Stopwatch watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 30; Thread.Sleep(200))
            {
                Process xdotool = Exec("xdotool", args, null, true);
                xdotool.WaitForExit();
                if (xdotool.ExitCode == 0)
                {
                    return true;
                }
            }
            return false;
        }

        public static Process Exec(string file, string args, string dir, bool output = false)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = dir ?? string.Empty, RedirectStandardOutput = output };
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
