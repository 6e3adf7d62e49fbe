using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Nordelin.Core.SQLite;

namespace Nordelin.Tests.Cli
{
    /// <summary>
    /// Runs bin/CloudCmd.exe under Mono the way a user does, with its settings folder in a
    /// temporary XDG_CONFIG_HOME, and starts the servers a test needs on free loopback ports.
    /// </summary>
    public sealed class CloudCmdSession : IDisposable
    {
        public readonly string Root;
        public readonly string ConfigHome;
        public static readonly string BinPath = Path.Combine(FindRepositoryRoot(), "bin");
        /// <summary>
        /// The X display the programs started here use; null keeps this process's display.
        /// </summary>
        public string Display;

        public CloudCmdSession()
        {
            Root = Path.Combine(Path.GetTempPath(), "nordelin-cli-" + Guid.NewGuid().ToString("N"));
            ConfigHome = Path.Combine(Root, "config");
            Directory.CreateDirectory(ConfigHome);
        }

        public string Folder(string name)
        {
            var path = Path.Combine(Root, name);
            Directory.CreateDirectory(path);
            return path;
        }

        public string Run(string workDir, params string[] args)
        {
            return RunProgram("mono", workDir, "\"" + Path.Combine(BinPath, "CloudCmd.exe") + "\" " + string.Join(" ", args));
        }

        public string RunProgram(string program, string workDir, string arguments)
        {
            using (var process = Start(program, workDir, arguments))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(180000))
                {
                    process.Kill();
                    throw new TimeoutException(program + " " + arguments);
                }
                return output + error.Result;
            }
        }

        /// <summary>
        /// Starts a program with this session's settings folder and temporary folder.
        /// </summary>
        public Process Start(string program, string workDir, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = ConfigHome;
            info.EnvironmentVariables["TMPDIR"] = Folder("tmp");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (Display != null) info.EnvironmentVariables["DISPLAY"] = Display;
            return Process.Start(info);
        }

        /// <summary>
        /// Stores a setting of group "a" in a program's core settings, where it wins over App.config.
        /// The file is written directly, so the program makes its own keys when it first opens it.
        /// </summary>
        public void SetCoreSetting(string key, string value, string program = "CloudCmd")
        {
            var folder = Path.Combine(ConfigHome, program);
            Directory.CreateDirectory(folder);
            using (var db = new SQLiteBase(Path.Combine(folder, "core-settings.db")))
            {
                db.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS settings (group_id TEXT, setting_key TEXT, setting_value TEXT, PRIMARY KEY(group_id, setting_key) ON CONFLICT REPLACE)");
                var insert = db.PrepareStatement("insert into settings values (?, ?, ?)");
                SQLiteBase.BindText(insert, 1, "a");
                SQLiteBase.BindText(insert, 2, key);
                SQLiteBase.BindText(insert, 3, value);
                db.ExecuteNonQueryPreparedStatement(insert);
            }
        }

        /// <summary>
        /// Starts a server on a free loopback port and waits until it accepts connections.
        /// </summary>
        public int StartServer(string program, string argumentsWithPort)
        {
            var port = FreePort();
            StartInBackground(program, Root, string.Format(argumentsWithPort, port));
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return port;
                }
                catch (SocketException)
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
            throw new TimeoutException(program + " did not start");
        }

        /// <summary>
        /// Starts a program that runs until the session ends; its output is read and dropped.
        /// </summary>
        public Process StartInBackground(string program, string workDir, string arguments)
        {
            var process = Start(program, workDir, arguments);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRepositoryRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Nordelin.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            KillProcessesOf(ConfigHome);
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Ends every process started with this settings folder, and what those started in turn:
        /// they all carry it in their environment.
        /// </summary>
        public static void KillProcessesOf(string configHome)
        {
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid) || pid == Process.GetCurrentProcess().Id) continue;
                try
                {
                    if (File.ReadAllText(Path.Combine(dir, "environ")).Contains("XDG_CONFIG_HOME=" + configHome + "\0"))
                        Process.GetProcessById(pid).Kill();
                }
                catch (Exception) { }
            }
        }
    }
}
