/*
 * Drives the CloudCmd command-line program end to end through a CloudCmdSession. Each test gets
 * folders from the session, runs commands in them and checks the printed output or the files left
 * on disk. The helpers build on one another: CreateVolume runs "volume create" in a fresh folder,
 * and CreateVolumeWithLocalStorage adds a file-system adapter to that volume. Tests that depend on
 * earlier commands run them in order, for example volume, then pool, then commit, then get.
 * Dispose disposes the session after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Nordelin.Tests.Cli
{
    public class CloudCmdTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own session, because xUnit builds a new instance of this class for
        /// every test and disposes it afterwards.
        /// </summary>
        private readonly CloudCmdSession _cmd = new CloudCmdSession();

        public void Dispose()
        {
            _cmd.Dispose();
        }

        /// <summary>
        /// Runs "volume create --name" in a session folder named after the volume and fails the
        /// test unless the output reports the creation. It returns the folder so later commands run
        /// inside the volume.
        /// </summary>
        private string CreateVolume(string name)
        {
            var folder = _cmd.Folder(name);
            Assert.Contains("Volume created:", _cmd.Run(folder, "volume create --name " + name));
            return folder;
        }

        /// <summary>
        /// Adds an "fs" adapter whose path is a second session folder, name plus "-storage", so
        /// commits have somewhere to go.
        /// </summary>
        private string CreateVolumeWithLocalStorage(string name)
        {
            var folder = CreateVolume(name);
            Assert.Contains("Adding adapter:", _cmd.Run(folder, "pool add fs --path " + _cmd.Folder(name + "-storage")));
            return folder;
        }

        /// <summary>
        /// Returns the first non-blank token after "Volume Id:" in command output. If nothing
        /// matches, Groups[1].Value is an empty string rather than null.
        /// </summary>
        private static string VolumeId(string output)
        {
            return Regex.Match(output, @"Volume Id:\s+(\S+)").Groups[1].Value;
        }

        [Fact]
        public void HelpListsCommandsAndUsageFollowsBadInput()
        {
            // Help, an unknown command, a command missing its required option and version are all
            // run from a folder that holds no volume.
            var home = _cmd.Folder("home");
            Assert.Contains("pool", _cmd.Run(home, "help"));
            Assert.Contains("--path", _cmd.Run(home, "help pool add fs"));
            Assert.Contains("CloudCmd usage:", _cmd.Run(home, "bogus"));
            // A missing --name must name the parameter and also show the option's spelling, so the
            // usage text is printed with the error.
            var missing = _cmd.Run(home, "volume create");
            Assert.Contains("Missing required parameter: Name", missing);
            Assert.Contains("--name", missing);
            Assert.Contains("Name:     CloudCmd", _cmd.Run(home, "version"));
        }

        [Fact]
        public void VolumeCreateRefusesNestingAndCloneKeepsTheId()
        {
            var folder = CreateVolume("vol");
            // The volume id is read from the header of "dir" output so the clone below can refer
            // to the same volume.
            var id = VolumeId(_cmd.Run(folder, "dir"));
            var nested = Path.Combine(folder, "inner");
            Directory.CreateDirectory(nested);
            // The inner folder lies inside the volume, so creating a volume there must fail.
            Assert.Contains("Unable to create a volume path in another volume.", _cmd.Run(nested, "volume create --name inner"));

            // A clone made in another folder with --id must report the same volume id as the
            // original.
            var clone = _cmd.Run(_cmd.Folder("clone"), "volume clone --name copy --id " + id);
            Assert.Equal(id, VolumeId(clone));
            // Only checks that destroying the volume prints text containing "Options:".
            Assert.Contains("Options:", _cmd.Run(folder, "volume destroy --name vol"));
        }

        [Fact]
        public void CompressionSettingPersists()
        {
            var folder = CreateVolume("vol");
            // A new volume starts with compression off, and the set command must be visible to a
            // later, separate get.
            Assert.Contains("Compression Enabled = False", _cmd.Run(folder, "config get compression"));
            Assert.Contains("is now True", _cmd.Run(folder, "config set compression --enable"));
            Assert.Contains("Compression Enabled = True", _cmd.Run(folder, "config get compression"));
        }

        [Fact]
        public void PoolAddListDescribeHealthRemove()
        {
            var folder = CreateVolumeWithLocalStorage("vol");
            var list = _cmd.Run(folder, "pool list");
            // The adapter's numeric id is read from the list and reused for describe and remove.
            var id = Regex.Match(list, @"Id\s+(\d+)").Groups[1].Value;
            Assert.Contains("File System Adapter", list);
            Assert.Contains("File System Adapter", _cmd.Run(folder, "pool describe --id " + id));
            Assert.Contains("is complete", _cmd.Run(folder, "health"));
            Assert.Contains("Removing adapter:", _cmd.Run(folder, "pool remove --id " + id));
            Assert.DoesNotContain("Adapter:", _cmd.Run(folder, "pool list"));
            // After removal the same id must no longer be found.
            Assert.Contains("was not found", _cmd.Run(folder, "pool describe --id " + id));
        }

        [Fact]
        public void CommitWithoutStorageIsRefused()
        {
            var folder = CreateVolume("vol");
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            // A volume with changes but no adapter must refuse to commit.
            Assert.Contains("Volume has no storage adapters", _cmd.Run(folder, "commit -d first"));
        }

        [Fact]
        public void CommitDirGetAndRevisions()
        {
            var folder = CreateVolumeWithLocalStorage("vol");
            // Seeded random data makes the file identical on every run. 150000 bytes / 1024 =
            // 146.48, which dir prints as 146.5 KB.
            var data = new byte[150000];
            new Random(3).NextBytes(data);
            File.WriteAllBytes(Path.Combine(folder, "big.bin"), data);
            Directory.CreateDirectory(Path.Combine(folder, "docs"));
            File.WriteAllText(Path.Combine(folder, "docs", "a.txt"), "first");

            Assert.Contains("Commit success: True", _cmd.Run(folder, "commit -d first"));
            // A second commit with nothing changed must be rejected rather than producing an empty
            // revision.
            Assert.Contains("There are no changes to commit.", _cmd.Run(folder, "commit -d nothing"));
            var dir = _cmd.Run(folder, "dir");
            // Both the file and the directory must be listed with the " ^" marker after the first
            // commit.
            Assert.Matches(@" \^\s+146\.5 KB .* big\.bin", dir);
            Assert.Matches(@" \^\s+<DIR> .* docs", dir);

            File.Delete(Path.Combine(folder, "big.bin"));
            Directory.Delete(Path.Combine(folder, "docs"), true);
            // With the local copies deleted, get must restore the file from storage byte for byte,
            // and the directory with its contents.
            Assert.Contains("100 % big.bin", _cmd.Run(folder, "get -p big.bin"));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(folder, "big.bin")));
            _cmd.Run(folder, "get -p docs");
            Assert.Equal("first", File.ReadAllText(Path.Combine(folder, "docs", "a.txt")));
            Assert.Matches(@" \^\s+146\.5 KB .* big\.bin", _cmd.Run(folder, "dir"));

            File.WriteAllText(Path.Combine(folder, "docs", "a.txt"), "second");
            // Writing "second" (6 bytes) changes a committed file; dir on the folder shows it with
            // "@^", and dir on the file path shows its new size.
            Assert.Matches(@"@\^.* a\.txt", _cmd.Run(folder, "dir -p docs"));
            Assert.Matches(@"6 bytes .* a\.txt", _cmd.Run(folder, "dir -p docs/a.txt"));
            Assert.Contains("Commit success: True", _cmd.Run(folder, "commit -d second"));

            var history = _cmd.Run(folder, "rev history");
            // Collects every CommitOID in the order printed. The check below, where setting ids[0]
            // brings back "first", relies on ids[0] being the first commit.
            var ids = Regex.Matches(history, @"CommitOID: (\S+)").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(2, ids.Count);
            Assert.Contains("Description: second", _cmd.Run(folder, "rev latest"));

            // Moving the volume back to the first revision must show in dir's header, and a later
            // get must return that revision's file content.
            Assert.Contains("Setting Volume to revision:", _cmd.Run(folder, "rev set --id " + ids[0]));
            Assert.Contains("Revision Id:  " + ids[0], _cmd.Run(folder, "dir"));
            File.Delete(Path.Combine(folder, "docs", "a.txt"));
            _cmd.Run(folder, "get -p docs");
            Assert.Equal("first", File.ReadAllText(Path.Combine(folder, "docs", "a.txt")));
        }

        [Fact]
        public void DeleteAndRenameMarkTheRevision()
        {
            var folder = CreateVolumeWithLocalStorage("vol");
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            File.WriteAllText(Path.Combine(folder, "b.txt"), "b");
            _cmd.Run(folder, "commit -d first");

            // del and ren act on the committed entries: the deleted and the renamed-away names
            // appear with "X^" only under --show-deleted, and the new name appears with "^".
            Assert.Contains("Deleting a.txt", _cmd.Run(folder, "del -p a.txt"));
            Assert.Contains("Renaming b.txt to c.txt", _cmd.Run(folder, "ren -p b.txt -n c.txt"));
            var all = _cmd.Run(folder, "dir --show-deleted");
            Assert.Matches(@"X\^.* a\.txt", all);
            Assert.Matches(@"X\^.* b\.txt", all);
            Assert.Matches(@"\^ .* c\.txt", all);
            Assert.DoesNotMatch(@"X\^", _cmd.Run(folder, "dir"));
        }

        [Fact]
        public void SyncDiscoverAndUpdateInAClone()
        {
            var folder = CreateVolume("vol");
            // The storage folder is kept in a variable because discover and the clone below must
            // point at the same location.
            var storage = _cmd.Folder("storage");
            _cmd.Run(folder, "pool add fs --path " + storage);
            File.WriteAllText(Path.Combine(folder, "a.txt"), "one");
            _cmd.Run(folder, "commit -d first");
            // Sync must report that every online adapter holds everything.
            Assert.Contains("All online adapters are fully synced.", _cmd.Run(folder, "sync"));
            var id = VolumeId(_cmd.Run(folder, "dir"));

            // Discover reads the storage folder directly and must find this volume's id and the
            // first commit's description.
            var discovered = _cmd.Run(folder, "discover fs --path " + storage);
            Assert.Contains("Volume ID: " + id, discovered);
            Assert.Contains("Description: first", discovered);

            var clone = _cmd.Folder("clone");
            _cmd.Run(clone, "volume clone --name copy --id " + id);
            _cmd.Run(clone, "pool add fs --path " + storage);
            // The first update on the clone must move it to the latest revision, and a second one
            // must find nothing to do.
            Assert.Contains("Updating to latest revision", _cmd.Run(clone, "update"));
            Assert.Contains("Already at latest revision", _cmd.Run(clone, "update"));

            File.WriteAllText(Path.Combine(folder, "b.txt"), "two");
            _cmd.Run(folder, "commit -d second");
            // After a new commit in the original folder, update on the clone must succeed, and get
            // must then fetch the new file.
            Assert.Contains("Success", _cmd.Run(clone, "update"));
            _cmd.Run(clone, "get");
            Assert.Equal("two", File.ReadAllText(Path.Combine(clone, "b.txt")));
        }

        [Fact]
        public void SQLiteAdapterStoresTheCommit()
        {
            var folder = CreateVolume("vol");
            // The SQLite database file sits in the session root, outside the volume.
            var db = Path.Combine(_cmd.Root, "atoms.db");
            Assert.Contains("SQLite Adapter", _cmd.Run(folder, "pool add sqlite --path " + db));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "kept in sqlite");
            Assert.Contains("Commit success: True", _cmd.Run(folder, "commit -d first"));
            File.Delete(Path.Combine(folder, "a.txt"));
            _cmd.Run(folder, "get -p a.txt");
            Assert.Equal("kept in sqlite", File.ReadAllText(Path.Combine(folder, "a.txt")));
        }

        [Fact]
        public void S3AdapterThroughMotoServer()
        {
            // Starts the local S3 mock on a free port, which the session fills into "{0}". The
            // endpoint setting is changed before the volume is created so the S3 adapter added
            // below uses it.
            var port = _cmd.StartServer("moto_server", "-H 127.0.0.1 -p {0}");
            _cmd.SetCoreSetting("DefaultS3Endpoint", "http://127.0.0.1:" + port);
            var folder = CreateVolumeWithLocalStorage("vol");
            // The S3 adapter is added next to the local file-system adapter, and sync then copies
            // the commit across.
            Assert.Contains("Amazon.S3.S3Adapter", _cmd.Run(folder, "pool add s3 --access-id AKIDTEST --secret-key secret"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "kept in s3");
            Assert.Contains("Commit success: True", _cmd.Run(folder, "commit -d first"));
            _cmd.Run(folder, "sync");

            // Without the local storage the file can only come back from S3.
            var localId = Regex.Match(_cmd.Run(folder, "pool list"), @"Id\s+(\d+)\s+Name\s+File System Adapter").Groups[1].Value;
            // The id comes from the pool list row named File System Adapter, because the S3
            // adapter is listed as well.
            _cmd.Run(folder, "pool remove --id " + localId);
            File.Delete(Path.Combine(folder, "a.txt"));
            _cmd.Run(folder, "get -p a.txt");
            Assert.Equal("kept in s3", File.ReadAllText(Path.Combine(folder, "a.txt")));

            // Discover runs from the session root, not from inside the volume, and must still find
            // the commit in S3.
            var discovered = _cmd.Run(_cmd.Root, "discover s3 --access-id AKIDTEST --secret-key secret");
            Assert.Contains("Description: first", discovered);
        }

        [Fact]
        public void InstallerRunsUnderInstallUtil()
        {
            var installUtil = "/usr/lib/mono/4.5/installutil.exe";
            // Runs installutil under mono against CloudCmd.exe in the binary folder. Install must
            // reach the commit step without an installer creation error, and /u must reach the
            // after-uninstall step.
            var install = _cmd.RunProgram("mono", CloudCmdSession.BinPath, installUtil + " CloudCmd.exe");
            Assert.Contains("M: OnCommitted", install);
            Assert.DoesNotContain("Can not create installer", install);
            var uninstall = _cmd.RunProgram("mono", CloudCmdSession.BinPath, installUtil + " /u CloudCmd.exe");
            Assert.Contains("M: OnAfterUninstall", uninstall);
        }
    }
}
