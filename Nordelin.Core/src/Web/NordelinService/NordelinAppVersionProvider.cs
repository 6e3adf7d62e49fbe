/*
 * Asks the service for /version/<appId>.xml and reads the reply as an AppVersionInfo.
 */
using System;
using Nordelin.Core.Config;
using Nordelin.Core.EventLog;

namespace Nordelin.Core.Web.NordelinService
{
    /// <summary>
    /// Reads the newest version of an application from the Nordelin service at
    /// CoreSettings.NordelinServiceURI.
    /// </summary>
    public class NordelinAppVersionProvider : IAppVersionProvider
    {
        private readonly string _appId;

        public NordelinAppVersionProvider(string appId)
        {
            _appId = appId;
        }

        public bool CheckForNewVersion(out AppVersionInfo newVersion)
        {
            newVersion = null;
            try
            {
                var client = RestClient.RestClient.Create(CoreSettings.Instance.NordelinServiceURI);
                newVersion = client.InvokeGet<AppVersionInfo>("GetAppVersion", "/version/" + _appId + ".xml");
            }
            catch (Exception ex)
            {
                // Any failure, in the request or in reading the reply, is logged as a warning and
                // reported as no new version instead of being thrown.
                HeliumEventLog.Instance.Warning("version check failed: " + ex.Message);
                newVersion = null;
            }
            // True only when a reply arrived with a parsable AppVersion; it is not compared with
            // any running version here.
            return newVersion != null && newVersion.AppVersion != null;
        }
    }
}
