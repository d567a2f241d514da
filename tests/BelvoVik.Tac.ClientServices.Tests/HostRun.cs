using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BelvoVik.Tac.ClientServices.Tests
{
    /// <summary>
    /// A copy of the built host (out/host) in a temporary folder, run by the README's start.sh.
    /// </summary>
    internal sealed class HostRun : IDisposable
    {
        public const string ExeName = "BelvoVik.Tac.ClientServices.HostCore.exe";
        public const string CoreDllName = "BelvoVik.Tac.ClientServices.Core.dll";

        public static readonly string Out = FindOut();

        private readonly StringBuilder _log = new StringBuilder();
        private Process _process;

        public HostRun()
        {
            Dir = Path.Combine(Path.GetTempPath(), "tac-host-" + Guid.NewGuid().ToString("N"));
            CopyDirectory(Path.Combine(Out, "host"), Dir);
            Port = FreePort();
            SetBindings("<add protocol=\"http\" host=\"localhost\" port=\"" + Port + "\" />");
        }

        public string Dir { get; private set; }

        public int Port { get; private set; }

        public string ConfigHome { get { return Dir + "-config"; } }

        public string Log { get { lock (_log) { return _log.ToString(); } } }

        public bool IsReady { get { return File.Exists(Path.Combine(Dir, "ready.dat")); } }

        public bool HasExited { get { return _process.HasExited; } }

        public int ExitCode { get { return _process.ExitCode; } }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
        }

        public void SetBindings(string bindings)
        {
            string config = Path.Combine(Dir, ExeName + ".config");
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "<bindings>.*?</bindings>", "<bindings>" + bindings + "</bindings>", RegexOptions.Singleline));
        }

        /// <summary>
        /// Starts the service and waits until it is ready or has ended.
        /// </summary>
        public void Start(string environmentName = null, string environmentValue = null)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("bash", Path.Combine(Out, "..", "start.sh") + " " + Dir)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = ConfigHome;
            if (environmentName != null)
            {
                startInfo.EnvironmentVariables[environmentName] = environmentValue;
            }

            _process = new Process { StartInfo = startInfo };
            _process.OutputDataReceived += (sender, e) => { lock (_log) { _log.AppendLine(e.Data); } };
            _process.ErrorDataReceived += (sender, e) => { lock (_log) { _log.AppendLine(e.Data); } };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            Wait(() => IsReady || _process.HasExited, "ready.dat or the end of the process");
        }

        /// <summary>
        /// Sends SIGTERM, as the service manager's stop, and waits for the process to end.
        /// </summary>
        public void Stop()
        {
            if (_process != null && !_process.HasExited)
            {
                Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
                Wait(() => _process.HasExited, "the end of the process");
            }

            _process?.WaitForExit();
        }

        public void WaitForLog(string text)
        {
            Wait(() => Log.Contains(text), "\"" + text + "\" in the log");
        }

        public static string Get(string url)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadString(url);
            }
        }

        public static void Wait(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(60))
                {
                    throw new TimeoutException("Waited in vain for " + what + ".");
                }

                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            try
            {
                Stop();
            }
            finally
            {
                if (_process != null && !_process.HasExited)
                {
                    _process.Kill();
                }

                foreach (string directory in new[] { Dir, ConfigHome })
                {
                    if (Directory.Exists(directory))
                    {
                        Directory.Delete(directory, true);
                    }
                }
            }
        }

        private static string FindOut()
        {
            for (DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); directory != null; directory = directory.Parent)
            {
                string candidate = Path.Combine(directory.FullName, "out");
                if (File.Exists(Path.Combine(candidate, "host", ExeName)))
                {
                    return candidate;
                }
            }

            throw new InvalidOperationException("The build's out/ folder is not found: run ./build.sh first.");
        }
    }
}
