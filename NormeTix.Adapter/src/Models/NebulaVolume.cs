/*
 * Maps a <volume> XML element's <volume-id> and <volume-name> children to two string properties.
 */
using System;
using System.Xml.Serialization;

namespace NormeTix.Adapter.Models
{
    [XmlRoot("volume")]
    public class NebulaVolume
    {
        [XmlElement(ElementName = "volume-id")]
        public String VolumeId { get; set; }

        [XmlElement(ElementName = "volume-name")]
        public String VolumeName { get; set; }
    }
}
