/*
 * Maps an XML response element to its single status string.
 */
using System.Xml.Serialization;

namespace NordelinServer.Adapter.Models
{
	[XmlRoot("response")]
	public class NordelinStatusResponse
	{
		[XmlElement(ElementName = "status")]
		public string Status { get; set; }
	}
}
