/*
 * Maps one <atom> XML element's <atom-id> child to a plain string.
 */
using System;
using System.Xml.Serialization;

namespace NormeTix.Adapter.Models
{
    [XmlRoot("atom")]
    public class NebulaAtom
    {
        [XmlElement(ElementName = "atom-id")]
        public String AtomId { get; set; }
    }
}
