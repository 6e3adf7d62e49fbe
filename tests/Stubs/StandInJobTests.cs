/*
 * Runs CloudCmd command-line jobs against local Python servers and an HttpListener, and checks the
 * text each command prints. CreateVolume builds a volume with one file and a local storage folder.
 * After commit and sync, AssertGetFromCloud removes both the file and the local storage, so the
 * get can only be served from the cloud adapter. StartNordelinService starts the service script
 * with fixed credentials and version, and points NordelinServiceURI at it; the version tests use
 * the same setting.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Nordelin.Tests.Cli;
using Xunit;

namespace Nordelin.Tests.Stubs
{
    /// <summary>
    /// CloudCmd jobs against the stand-ins in stubs/ for the Nebula storage server and the Nordelin
    /// service, each started with python3 on a free loopback port.
    /// </summary>
    public class StandInJobTests
    {
        /// <summary>
        /// The stub scripts are looked up in a stubs folder beside the CloudCmd binary.
        /// </summary>
        internal static readonly string Stubs = Path.Combine(Path.GetDirectoryName(CloudCmdSession.BinPath), "stubs");

        internal static void StartNordelinService(CloudCmdSession session, string version, string program = "CloudCmd")
        {
            // A small installer file is written for the service script to serve under the name
            // NordelinSetup.msi.
            var installer = Path.Combine(session.Folder("installer"), "NordelinSetup.msi");
            File.WriteAllText(installer, "installer");
            // The script path and installer path are quoted because they go through one
            // command-line string; "{0}" is filled with the chosen port.
            var port = session.StartServer("python3", "\"" + Path.Combine(Stubs, "nordelin_service.py") + "\" --port {0} --access-id id1"
                + " --secret s3cr3t --version " + version + " --filename NordelinSetup.msi --installer-file \"" + installer + "\"");
            // The URI setting is written for the program named by the last argument, CloudCmd by
            // default.
            session.SetCoreSetting("NordelinServiceURI", "http://127.0.0.1:" + port, program);
        }

        /// <summary>
        /// A volume holding a.txt with local storage in tier 1, where a commit puts file data for
        /// the sync to copy to the cloud adapter. Returns the volume folder.
        /// </summary>
        private static string CreateVolume(CloudCmdSession session)
        {
            var volume = session.Folder("volume");
            session.Run(volume, "volume", "create", "--name", "v");
            File.WriteAllText(Path.Combine(volume, "a.txt"), "stand-in data");
            // The local folder path is quoted because it is passed as part of a command line.
            session.Run(volume, "pool", "add", "fs", "--path", "\"" + session.Folder("local") + "\"");
            return volume;
        }

        /// <summary>
        /// After a sync, deletes the file and the local storage, and gets it back from the cloud.
        /// </summary>
        private static void AssertGetFromCloud(CloudCmdSession session, string volume)
        {
            // The local storage folder is removed along with the file, so the get below can only
            // read the data from the cloud adapter.
            Directory.Delete(Path.Combine(session.Root, "local"), true);
            File.Delete(Path.Combine(volume, "a.txt"));
            session.Run(volume, "get", "-p", "a.txt");
            Assert.Equal("stand-in data", File.ReadAllText(Path.Combine(volume, "a.txt")));
        }

        [Fact]
        public void NebulaPoolCommitsSyncsListsAndGets()
        {
            using (var session = new CloudCmdSession())
            {
                var port = session.StartServer("python3", "\"" + Path.Combine(Stubs, "nebula_server.py") + "\" --port {0}");
                var volume = CreateVolume(session);

                // The cloud pool is added after the local one, so commit writes to local storage
                // and sync copies to the Nebula server.
                Assert.Contains("Initializing adapter...Success", session.Run(volume, "pool", "add", "nebula", "--url", "http://127.0.0.1:" + port));
                Assert.Contains("Commit success: True", session.Run(volume, "commit", "-d", "first"));
                Assert.Contains("All online adapters are fully synced.", session.Run(volume, "sync"));
                Assert.Contains("All online adapters are fully synced.", session.Run(volume, "health"));
                Assert.Contains("a.txt", session.Run(volume, "dir"));
                AssertGetFromCloud(session, volume);
            }
        }

        [Fact]
        public void NordelinPoolRefusesAWrongSecret()
        {
            using (var session = new CloudCmdSession())
            {
                StartNordelinService(session, "2.0.0.0");
                var volume = CreateVolume(session);

                // A wrong secret must leave no Nordelin adapter in the pool list. The right
                // secret, the one the script was started with, then adds it.
                Assert.Contains("Credentials are invalid.", session.Run(volume, "pool", "add", "nordelin", "--access-id", "id1", "--access-secret", "wrong"));
                Assert.DoesNotContain("Nordelin Storage Adapter", session.Run(volume, "pool", "list"));
                Assert.Contains("Initializing adapter...Success", session.Run(volume, "pool", "add", "nordelin", "--access-id", "id1", "--access-secret", "s3cr3t"));
                Assert.Contains("Nordelin Storage Adapter", session.Run(volume, "pool", "list"));
            }
        }

        [Fact]
        public void NordelinPoolCommitsAndGets()
        {
            using (var session = new CloudCmdSession())
            {
                StartNordelinService(session, "2.0.0.0");
                var volume = CreateVolume(session);
                session.Run(volume, "pool", "add", "nordelin", "--access-id", "id1", "--access-secret", "s3cr3t");

                Assert.Contains("Commit success: True", session.Run(volume, "commit", "-d", "first"));
                Assert.Contains("All online adapters are fully synced.", session.Run(volume, "sync"));
                AssertGetFromCloud(session, volume);
            }
        }

        [Theory]
        [InlineData("2.0.0.0", "New version available: 2.0.0.0")]
        [InlineData("1.0.0.0", "Already at latest version.")]
        public void VersionCheckComparesWithTheService(string published, string expected)
        {
            using (var session = new CloudCmdSession())
            {
                StartNordelinService(session, published);
                Assert.Contains(expected, session.Run(session.Root, "version", "--check"));
            }
        }

        /// <summary>
        /// The version check is retried with a new request after the service answers 503.
        /// </summary>
        [Fact]
        public void VersionCheckRetriesAfterAServerError()
        {
            using (var session = new CloudCmdSession())
            {
                var port = CloudCmdSession.FreePort();
                var listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // The task answers the first request with 503 and the second with a version
                // document naming 2.0.0.0. The reported new version can therefore only come from a
                // second request.
                var answers = Task.Run(() =>
                {
                    var first = listener.GetContext();
                    first.Response.StatusCode = 503;
                    first.Response.Close();
                    var second = listener.GetContext();
                    var body = Encoding.UTF8.GetBytes("<AppVersionInfo><AppVersion>2.0.0.0</AppVersion><Filename>s.msi</Filename><DownloadUrl>u</DownloadUrl></AppVersionInfo>");
                    second.Response.ContentType = "application/xml";
                    second.Response.OutputStream.Write(body, 0, body.Length);
                    second.Response.Close();
                });
                try
                {
                    session.SetCoreSetting("NordelinServiceURI", "http://127.0.0.1:" + port);
                    Assert.Contains("New version available: 2.0.0.0", session.Run(session.Root, "version", "--check"));
                    // Waiting up to 10000 ms for the task confirms that both requests were
                    // received.
                    Assert.True(answers.Wait(10000));
                }
                finally
                {
                    // The listener is closed in finally, so its port is released even when an
                    // assertion fails.
                    listener.Close();
                }
            }
        }

        [Fact]
        public void VersionCheckReportsAServiceThatIsDown()
        {
            using (var session = new CloudCmdSession())
            {
                // A free port with nothing listening on it makes the service unreachable, and the
                // command must report the failure.
                session.SetCoreSetting("NordelinServiceURI", "http://127.0.0.1:" + CloudCmdSession.FreePort());
                Assert.Contains("Failed to retrive version information.", session.Run(session.Root, "version", "--check"));
            }
        }
    }
}
