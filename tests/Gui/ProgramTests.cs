using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Nordelin.Tests.Cli;
using Nordelin.Tests.Stubs;
using Xunit;

namespace Nordelin.Tests.Gui
{
    /// <summary>
    /// Jobs that need Nordelin.exe itself: the update check compares with the version of the
    /// program that was started, and the new-version prompt runs off the UI thread. They run under
    /// the X display, answered through it with xdotool.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly CloudCmdSession _session = new CloudCmdSession();
        private readonly string _installer;

        public ProgramTests()
        {
            _installer = Path.Combine(_session.Folder("tmp"), "NordelinSetup.msi");
            // A display of their own, so that no window or pointer grab of another test is in
            // the way of the clicks and keys sent here.
            var display = 100 + CloudCmdSession.FreePort() % 400;
            _session.StartInBackground("Xvfb", _session.Root, ":" + display + " -screen 0 1024x768x24 -nolisten tcp");
            Assert.True(WaitFor(() => File.Exists("/tmp/.X11-unix/X" + display)));
            _session.Display = ":" + display;
        }

        public void Dispose()
        {
            _session.Dispose();
        }

        private static string Version(int majorStep)
        {
            var version = AssemblyName.GetAssemblyName(Path.Combine(CloudCmdSession.BinPath, "Nordelin.exe")).Version;
            return new Version(version.Major + majorStep, version.Minor, version.Build, version.Revision).ToString();
        }

        private Process StartNordelin(string arguments)
        {
            return _session.StartInBackground("mono", _session.Root, "\"" + Path.Combine(CloudCmdSession.BinPath, "Nordelin.exe") + "\" " + arguments);
        }

        /// <summary>
        /// Waits for a window with the title and returns its id; null after the timeout.
        /// </summary>
        private string FindWindow(string title, int seconds)
        {
            var id = _session.RunProgram("timeout", _session.Root, seconds + " xdotool search --sync --onlyvisible --name \"" + title + "\"").Trim();
            return id.Length == 0 ? null : id.Split('\n')[0];
        }

        private string WaitForWindow(string title)
        {
            var id = FindWindow(title, 60);
            Assert.NotNull(id);
            return id;
        }

        /// <summary>
        /// Presses Enter, the default button, on the window with the title until that window is
        /// gone.
        /// </summary>
        private void PressEnter(string title)
        {
            var window = WaitForWindow(title);
            Func<bool> shown = () => _session.RunProgram("xdotool", _session.Root, "search --onlyvisible --name \"" + title + "\"").Split('\n').Contains(window);
            for (var attempt = 0; attempt < 6 && shown(); attempt++)
            {
                Xdotool("key --window " + window + " Return");
                WaitFor(() => !shown(), 5);
            }
            Assert.False(shown());
        }

        private void Xdotool(string arguments)
        {
            _session.RunProgram("xdotool", _session.Root, arguments);
        }

        private static bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>
        /// Nordelin.exe /autostart checks silently: at the latest version nothing shows and the
        /// installer left from an earlier update goes; a newer one is offered and downloaded.
        /// </summary>
        [Fact]
        public void AutostartChecksForUpdatesSilently()
        {
            StandInJobTests.StartNordelinService(_session, Version(0), "Nordelin");
            File.WriteAllText(_installer, "left from an earlier update");
            var process = StartNordelin("/autostart");
            Assert.True(WaitFor(() => !File.Exists(_installer)));
            Assert.Equal("", _session.RunProgram("xdotool", _session.Root, "search --onlyvisible --name \"Check for update\"").Trim());
            process.Kill();

            StandInJobTests.StartNordelinService(_session, Version(1), "Nordelin");
            StartNordelin("/autostart");
            PressEnter("Check for update");
            Assert.True(WaitFor(() => File.Exists(_installer) && new FileInfo(_installer).Length == "installer".Length));
            Assert.Equal("installer", File.ReadAllText(_installer));
        }

        /// <summary>
        /// The library's Help, Check for updates, tells that there is nothing newer.
        /// </summary>
        [Fact]
        public void LibraryCheckForUpdatesReportsTheLatest()
        {
            StandInJobTests.StartNordelinService(_session, Version(0), "Nordelin");
            StartNordelin("");
            var library = WaitForWindow("Nordelin Volume Library");
            // Help, then Check for updates; clicked again while the menu was not ready yet.
            string message = null;
            for (var attempt = 0; attempt < 5 && message == null; attempt++)
            {
                Thread.Sleep(1000);
                Xdotool("mousemove --window " + library + " 70 13 click 1");
                Thread.Sleep(1000);
                Xdotool("mousemove --window " + library + " 160 60 click 1");
                message = FindWindow("Check for update", 10);
            }
            Assert.NotNull(message);
            Xdotool("key --window " + message + " Return");
            Assert.True(WaitFor(() => _session.RunProgram("xdotool", _session.Root, "search --onlyvisible --name \"Check for update\"").Trim() == ""));
            Assert.False(File.Exists(_installer));
        }

        /// <summary>
        /// A clone of the volume in another folder commits; opening this one offers the new
        /// version, and Yes switches to it.
        /// </summary>
        [Fact]
        public void NewVersionFromAnotherCloneIsOffered()
        {
            var other = _session.Folder("other");
            _session.Run(other, "volume create --name docs");
            _session.Run(other, "pool add fs --path " + _session.Folder("storage"));
            File.WriteAllText(Path.Combine(other, "a.txt"), "from the other clone");
            _session.Run(other, "commit -d first");
            var revision = Regex.Match(_session.Run(other, "dir"), @"Revision Id:\s+(\S+)").Groups[1].Value;
            var id = Regex.Match(_session.Run(other, "dir"), @"Volume Id:\s+(\S+)").Groups[1].Value;

            var docs = _session.Folder("docs");
            _session.Run(docs, "volume clone --name docs --id " + id);
            _session.Run(docs, "pool add fs --path " + _session.Folder("storage"));
            StartNordelin("\"" + docs + "\"");
            PressEnter("Nordelin Synchronization");
            Assert.True(WaitFor(() => _session.Run(docs, "dir").Contains("Revision Id:  " + revision)));
        }
    }
}
