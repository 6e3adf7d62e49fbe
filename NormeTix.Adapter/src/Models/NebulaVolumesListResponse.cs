/*
 * Deserializes a <volumes> XML list into a private list of volumes and exposes just their ids as a
 * string array. Both getters copy into new arrays, so callers cannot change the stored list, while
 * the setter replaces the whole list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NormeTix.Adapter.Models
{
    [XmlRoot("volumes")]
    public class NebulaVolumesListResponse
    {
        private readonly List<NebulaVolume> _volumes = new List<NebulaVolume>();

        public String[] VolumeIds
        {
            get
            {
                string[] volIds = new String[_volumes.Count];
                for (int i = 0; i < _volumes.Count; i++)
                {
                    volIds[i] = _volumes[i].VolumeId;
                }
                return volIds;
            }
        }

        [XmlElement("volume")]
        public NebulaVolume[] Volumes
        {
            get
            {
                NebulaVolume[] newVolumes = new NebulaVolume[_volumes.Count];
                _volumes.CopyTo(newVolumes);
                return newVolumes;
            }

            set
            {
                // Assigning null leaves the existing volumes in place rather than emptying the
                // list.
                if (value == null)
                {
                    return;
                }
                _volumes.Clear();
                foreach (NebulaVolume volume in value)
                {
                    _volumes.Add(volume);
                }
            }
        }
    }
}
