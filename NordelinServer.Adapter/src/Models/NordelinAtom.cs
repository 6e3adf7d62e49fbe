/*
 * Maps one XML atom element to its atom ID and its data text.
 */
using System.Xml.Serialization;

namespace NordelinServer.Adapter.Models
{
	[XmlRoot("atom")]
	public class NordelinAtom
	{
		[XmlElement(ElementName = "atom-id")]
		public string AtomId { get; set; }

		[XmlElement(ElementName = "data")]
		public string Data { get; set; }
	}
}
