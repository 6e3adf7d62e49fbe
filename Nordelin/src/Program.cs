/*
 * Starts the application in one of two modes. With "/autostart" as the first argument it runs the
 * system-tray library. Otherwise it finds the volume root above the given folder or the current
 * directory, loads that volume and shows its dialog, starting the tray process first if no process
 * holds the library mutex. Named local mutexes, one per volume id and one for the library, make a
 * second launch of either mode return quietly. The runtime and settings load before either branch,
 * and Shutdown runs on every exit from the try block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Nordelin.Controls;
using Nordelin.Core.Config;
using Nordelin.Core.EventLog;
using Nordelin.Core.Runtime;
using Nordelin.Core.Web;
using Nordelin.Core.Web.NordelinService;
using Nordelin.Dialogs;

namespace Nordelin
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Only an exact "/autostart" in first position selects tray mode. Any other first
            // argument is used as a folder path below.
            Boolean isStartup = (args.Length > 0) && (args[0] == "/autostart");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Load returns the user data path that the settings need, so it must come first.
            var userAppDataPath = NordelinRuntime.Load("Nordelin");
            NordelinAppSettings.Load(userAppDataPath);
            try
            {
                if (isStartup)
                {
                    LaunchVolumeLibrary(true);
                    return;
                }
                var executionFolder = args.Length == 0 ? Environment.CurrentDirectory : args[0];

                var volumeRootPath = VolumeUtil.FindVolumeRootPath(executionFolder);
                // A folder outside any volume opens the library instead of a dialog.
                if (String.IsNullOrEmpty(volumeRootPath))
                {
                    LaunchVolumeLibrary(false);
                    return;
                }

                var cacheHeliumFilePath = VolumeUtil.GetVolumeCacheHeliumFile(volumeRootPath);

                if (!File.Exists(cacheHeliumFilePath))
                {
                    HeliumEventLog.Instance.Error("Could not find root helium volume file: " + cacheHeliumFilePath);
                    MessageBox.Show("Nordelin could not initialize. Exiting!");
                    return;
                }
                var volumeRuntime = NordelinRuntime.Instance.LoadVolume(cacheHeliumFilePath);
                if (volumeRuntime == null)
                {
                    HeliumEventLog.Instance.Error("Could not load default root helium volume file: " + cacheHeliumFilePath);
                    MessageBox.Show("Nordelin could not initialize. Exiting!");
                    return;
                }

                // Because the name includes the volume id, different volumes can each open a
                // dialog at the same time, while a second launch for the same volume exits
                // silently.
                var mutexName = String.Format("Local\\NordelinMutex{0}", volumeRuntime.VolumeId);
                Boolean createdNew;
                // The mutex is created without ownership. Holding the handle until Application.Run
                // returns keeps the name in existence, and that existence is what later launches
                // detect.
                using (var mutex = new Mutex(false, mutexName, out createdNew))
                {
                    if (!createdNew)
                    {
                        return;
                    }

                    LaunchSystemTrayIfNotLoaded();
                    GC.Collect();
                    Application.Run(new CloudViewDialog(volumeRuntime));
                }
            }
            finally
            {
                // This finally also runs after the early returns inside the try block, including a
                // return from the autostart branch.
                NordelinRuntime.Instance.Shutdown();
            }
        }

        /// <summary>
        /// The mutex is disposed when this method returns, so the name is free for the child
        /// process, which claims it in LaunchVolumeLibrary.
        /// </summary>
        private static void LaunchSystemTrayIfNotLoaded()
        {
            var mutexName = "Local\\NordelinLibraryMutex";
            Boolean createdNew;
            using (var mutex = new Mutex(false, mutexName, out createdNew))
            {
                if (!createdNew)
                {
                    return;
                }

                // Start the child process.
                Process.Start(System.Reflection.Assembly.GetExecutingAssembly().Location, "/autostart");
            }
        }

        private static void LaunchVolumeLibrary(Boolean isStartup)
        {
            // This name is shared with LaunchSystemTrayIfNotLoaded, which allows only one tray per
            // session.
            var mutexName = "Local\\NordelinLibraryMutex";
            Boolean createdNew;
            using (var mutex = new Mutex(false, mutexName, out createdNew))
            {
                if (!createdNew)
                {
                    return;
                }

                SystemTray.Create(isStartup);
                var appVersionProvider = new NordelinAppVersionProvider("nordelin");
                // The updater receives the tray and its Exit method, and it is disposed only after
                // the tray's message loop ends.
                var autoUpdater = AutoUpdater.Load(SystemTray.Instance, SystemTray.Instance.Exit, appVersionProvider);
                using (autoUpdater)
                {
                    GC.Collect();
                    Application.Run(SystemTray.Instance);
                }
            }
        }
    }
}
