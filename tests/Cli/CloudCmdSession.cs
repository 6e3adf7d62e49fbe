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
        private Process _server;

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
            var info = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = ConfigHome;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(info))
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
        /// Stores a setting of group "a" in CloudCmd's core settings, where it wins over App.config.
        /// The file is written directly, so CloudCmd makes its own keys when it first opens it.
        /// </summary>
        public void SetCoreSetting(string key, string value)
        {
            var folder = Path.Combine(ConfigHome, "CloudCmd");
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
            var info = new ProcessStartInfo(program, string.Format(argumentsWithPort, port))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Root
            };
            _server = Process.Start(info);
            _server.OutputDataReceived += (s, e) => { };
            _server.ErrorDataReceived += (s, e) => { };
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();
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
            if (_server != null && !_server.HasExited)
            {
                _server.Kill();
                _server.WaitForExit(5000);
            }
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
