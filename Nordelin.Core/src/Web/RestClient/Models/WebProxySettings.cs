/*
 * Holds one process-wide proxy host and port in a lazily created instance that starts with no host
 * and port -1. HaveProxySettings is true only after a non-empty host has been set.
 */
namespace Nordelin.Core.Web.RestClient.Models
{
    public class WebProxySettings
    {
        public WebProxySettings()
        {
            ProxyHost = null;
            ProxyPort = -1;
        }
        private static WebProxySettings _instance = null;
        public static WebProxySettings Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new WebProxySettings();
                }
                return _instance;
            }
        }

        public bool HaveProxySettings()
        {
            return ProxyHost != null;
        }

        private string _proxyHost;
        public string ProxyHost
        {
            get
            {
                // An empty host is reported as null, so setting "" makes HaveProxySettings return
                // false.
                if (!string.IsNullOrEmpty(_proxyHost))
                {
                    return _proxyHost;
                }
                return null;
            }
            set { _proxyHost = value; }
        }
        public int ProxyPort { get; set; }
    }
}
