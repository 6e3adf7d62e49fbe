/*
 * Holds the <status> and <value> text of a <response> XML reply as two plain strings.
 */
using System;
using System.Xml.Serialization;

namespace NormeTix.Adapter.Models
{
    [XmlRoot("response")]
    public class NebulaStatusResponse
    {
        [XmlElement(ElementName = "status")]
        public String Status { get; set; }

        [XmlElement(ElementName = "value")]
        public String Value { get; set; }
    }
}
