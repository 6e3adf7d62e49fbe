using System;
using System.Xml.Serialization;

namespace Nordelin.Core.Web
{
    /// <summary>
    /// The newest version of an application, as the Nordelin service describes it.
    /// </summary>
    public class AppVersionInfo
    {
        [XmlIgnore]
        public Version AppVersion { get; set; }

        /// <summary>
        /// The string form of AppVersion, which XmlSerializer reads and writes.
        /// </summary>
        [XmlElement("AppVersion")]
        public string AppVersionString
        {
            get { return AppVersion == null ? null : AppVersion.ToString(); }
            set { AppVersion = string.IsNullOrEmpty(value) ? null : new Version(value); }
        }

        public string Filename { get; set; }

        public string DownloadUrl { get; set; }
    }
}
