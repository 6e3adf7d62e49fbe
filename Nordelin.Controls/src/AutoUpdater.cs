using System;
using System.Windows.Forms;
using System.Net;
using System.Threading;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using Nordelin.Core.EventLog;
using Nordelin.Core.Util;
using Nordelin.Core.Web;
using Nordelin.Core.Engine;

namespace Nordelin.Controls
{
    /// <summary>
    /// An updater that checks for updates, and notifies the user if new versions are available
    /// </summary>
    public class AutoUpdater : IDisposable
    {
        private static AutoUpdater _instance;
        private static readonly Object _instanceLock = new Object();

        // called on the UI thread once the check is done; returns true if the new version should be downloaded
        private delegate bool DelegateAfterChecking(bool foundNewVersion);

        private readonly Form _parentForm;
        //
        // stopThread and threadStopped implement the handshake to stop the worker thread,
        // and then let the thread signal that it has noticed the request and is thus done.
        private readonly ManualResetEvent stopThread;
        private readonly ManualResetEvent threadStopped;

        private bool _disposed;

        private Thread _workerThread;
        private readonly Action _shutdownHandler;
        private IAppVersionProvider _appVersionProvider;


        private AutoUpdater(Form parentForm, Action shutdownHandler, IAppVersionProvider appVersionProvider)
        {
            this._parentForm = parentForm;
            this._shutdownHandler = shutdownHandler;
            this._appVersionProvider = appVersionProvider;
            stopThread = new ManualResetEvent(false);
            threadStopped = new ManualResetEvent(false);
        }

       
        public static AutoUpdater Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            throw new Exception("Call Load first!");
                        }
                    }
                }
                return _instance;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public static AutoUpdater Load(Form parentForm, Action shutdownHandler, IAppVersionProvider appVersionProvider)
        {
            if (_instance == null)
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new AutoUpdater(parentForm, shutdownHandler, appVersionProvider);
                    }
                }

            return _instance;
        }

        ~AutoUpdater()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (_disposed == false)
            {
                Uninitialize();
            }

            _disposed = true;
        }

        private bool CheckForNewVersion(out AppVersionInfo newVersion)
        {
            bool retrieved = _appVersionProvider.CheckForNewVersion(out newVersion);

            if (ShouldStop() ||
                retrieved == false)
            {
                throw new ThreadInterruptedException("");
            }

            return CompareVersions(newVersion.AppVersion);
        }

        #region Version comparison

        private static Boolean CompareVersions(Version testVersion)
        {
            AssemblyName assemblyName = Assembly.GetEntryAssembly().GetName();
            Version currentVersion = assemblyName.Version;

            int result = currentVersion.CompareTo(testVersion);
 
            return (result < 0);
        }

        #endregion Version comparison

        private static string GetSavePath(AppVersionInfo version)
        {
            string path;
            if (!TryGetSavePath(version, out path))
            {
                string message = string.Format("Invalid installer file name: {0}", version.Filename);
                HeliumEventLog.Instance.Error(message);
                throw new HeliumException(message);
            }
            return path;
        }

        private static bool TryGetSavePath(AppVersionInfo version, out string path)
        {
            path = null;
            string fileName = version.Filename;
            if (string.IsNullOrEmpty(fileName) ||
                fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                fileName == "." || fileName == "..")
            {
                return false;
            }
            path = Path.Combine(Path.GetTempPath(), fileName);
            return true;
        }

        private static string DownloadInstaller(AppVersionInfo version)
        {
            string localFilename = GetSavePath(version);
            int bytesProcessed = DownloadFile(version.DownloadUrl, localFilename);

            if (bytesProcessed == 0)
            {
                string message = string.Format("Failed to download the file: {0}", version.DownloadUrl);
                HeliumEventLog.Instance.Error(message);
                throw new HeliumException(message);
            }

            return localFilename;
        }

        private static int DownloadFile(string url, string localFilename)
        {
            // Function will return the number of bytes processed
            // to the caller. Initialize it to 0 now.
            int bytesProcessed = 0;

            // Useful objects for downloading the file
            Stream remoteStream = null;
            Stream localStream = null;
            WebResponse response = null;

            try
            {
                // Setup and start the web request
                WebRequest request = WebRequest.Create(url);
                response = request.GetResponse();
                if (response != null)
                {
                    // Once the WebResponse object has been retrieved,
                    // get the stream object associated with the response's data
                    remoteStream = response.GetResponseStream();

                    // Create the local file
                    localStream = File.Create(localFilename);

                    // Allocate a 1k buffer
                    byte[] buffer = new byte[1024];
                    int bytesRead;

                    // Simple do/while loop to read from stream until
                    // no bytes are returned
                    do
                    {
                        // Read data (up to 1k) from the stream
                        bytesRead = remoteStream.Read(buffer, 0, buffer.Length);

                        // Write the data to the local file
                        localStream.Write(buffer, 0, bytesRead);

                        // Increment total bytes processed
                        bytesProcessed += bytesRead;
                    } while (bytesRead > 0);
                }
            }
            catch (Exception ex)
            {
                HeliumEventLog.Instance.Error(ex.Message);
                // A download broken off partway counts as no download, so no truncated installer
                // is offered.
                bytesProcessed = 0;
            }
            finally
            {
                // Close the response and streams objects here
                // to make sure they're closed even if an exception
                // is thrown at some point
                if (response != null)
                    response.Close();
                if (remoteStream != null)
                    remoteStream.Close();
                if (localStream != null)
                    localStream.Close();
            }

            // Return total bytes processed to caller.
            return bytesProcessed;
        }
        

        #region Updater thread handling methods

        private void Uninitialize()
        {
            // stop the checks
            StopThread();
        }

        public void SilentlyCheckForUpdates()
        {
            CheckForUpdates(false);
        }

        public void CheckForUpdates(bool notifyUserIfNoUpdates)
        {
            if (_workerThread != null && _workerThread.IsAlive)
            {
                return;
            }

            _workerThread = new Thread(WorkerThread);
            // reset them in case this isn't our first time through...
            stopThread.Reset();
            threadStopped.Reset();
            _workerThread.Start(notifyUserIfNoUpdates);
        }

        private void WorkerThread(object notifyUserIfNoUpdates)
        {
            if (!(notifyUserIfNoUpdates is bool))
            {
                throw new ArgumentException("notifyUserIfNoUpdates should be a bool!");
            }
            try
            {
                AppVersionInfo newVersion;
                bool foundNewVersion = CheckForNewVersion(out newVersion);

                // clean the installer downloaded from previous update
                if (foundNewVersion == false)
                {
                    string path;
                    if (TryGetSavePath(newVersion, out path))
                    {
                        FileUtil.SafeFileDelete(path);
                    }
                }

                // if no update is available, and we don't want to notify the user, break this method here
                if (foundNewVersion == false && ((bool)notifyUserIfNoUpdates == false))
                {
                    return;
                }

                bool answer = (bool)_parentForm.Invoke(new DelegateAfterChecking(OnCheckingFinished), foundNewVersion);

                //No, I will not download new version
                if (answer == false)
                {
                    return;
                }

                string filePath;
                bool downloaded = true;
                try
                {
                    filePath = DownloadInstaller(newVersion);
                }
                catch
                {
                    filePath = null;
                    downloaded = false;
                }

                // fire and forget;
                // no result is expected from the invoked method, and we don't need to wait for results
                _parentForm.BeginInvoke(new Action<bool, string, Action>(OnDownloadFinished), downloaded, filePath, _shutdownHandler);
            }
            catch (ThreadInterruptedException)
            {
                // ignore it
                // handled by the ShouldStop methods... normal case
            }
        }

        /// <summary>
        /// Called when the checking for updates is finished
        /// </summary>
        /// <param name="foundNewVersion">True if a new version is available</param>
        /// <returns>True if the user wants to download the new version</returns>
        private static bool OnCheckingFinished(bool foundNewVersion)
        {
            if (foundNewVersion == false)
            {
                MessageBox.Show("No updates available", "Check for update");
                return false;
            }

            return (DialogResult.Yes == MessageBox.Show("Download new version?", "Check for update", MessageBoxButtons.YesNo, MessageBoxIcon.Question));
        }

        /// <summary>
        /// Called when the download of the installer executable is finished
        /// </summary>
        /// <param name="downloaded">True if the download succeeded</param>
        /// <param name="filePath">The path of the downloaded file (if any)</param>
        /// <param name="shutdownHandler">Callback that will be called to close down the application</param>
        private static void OnDownloadFinished(bool downloaded, string filePath, Action shutdownHandler)
        {
            if (downloaded == false)
            {
                MessageBox.Show("download error", "Downloading new version");
                return;
            }
            if (DialogResult.Yes == MessageBox.Show("Install new version?", "Check for update", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
            {
                try
                {
                    if (shutdownHandler != null)
                        shutdownHandler();
                        

                    //Execute the installer
                    Process.Start(filePath);
                    Thread.Sleep(500);
                }
                catch (Exception)
                {
                    FileUtil.SafeFileDelete(filePath);
                    MessageBox.Show("Error executing the installer");
                }
            }
        }

        private bool ShouldStop()
        {
            if (stopThread.WaitOne(0, true))
            {
                threadStopped.Set();
                return true;
            }

            return false;
        }

        private void StopThread()
        {
            if (_workerThread != null && _workerThread.IsAlive)
            {
                stopThread.Set();
                while (_workerThread.IsAlive)
                {

                    // we can check here only ThreadState.Aborted and ThreadState.Stopped,
                    // but this check makes no difference as the thread lives even after returning from the thread function

                    if (WaitHandle.WaitAll(new WaitHandle[] { threadStopped }, 100, true))
                    {
                        return;
                    }
                }
            }
        }

        #endregion Updater thread handling methods
    }
}
