/*
 * Holds one volume's settings as plain mutable properties. The constructor copies its six
 * arguments straight into them, and any of them can be reassigned later without checks.
 */
using System.Collections.Generic;

namespace Nordelin.Core.Config.Models
{
    public class VolumeConfig
    {
        public VolumeConfig(string heliumFile, string volumeId, string name, string revisionOID, List<AdapterConfig> adapters, bool compressionEnabled)
        {
            this.HeliumFilePath = heliumFile;
            this.VolumeId = volumeId;
            this.VolumeName = name;
            this.CurrentRevisionOID = revisionOID;
            // The list is stored by reference, so later changes the caller makes to that same list
            // show through Adapters.
            this.Adapters = adapters;
            CompressionEnabled = compressionEnabled;
        }

        public string VolumeName
        {
            get;
            set;
        }

        public string VolumeId
        {
            get;
            set;
        }

        public string CurrentRevisionOID
        {
            get;
            set;
        }

        public string HeliumFilePath
        {
            get;
            set;
        }

        public bool CompressionEnabled
        {
            get;
            set;
        }

        public List<AdapterConfig> Adapters
        {
            get;
            set;
        }
    }
}
