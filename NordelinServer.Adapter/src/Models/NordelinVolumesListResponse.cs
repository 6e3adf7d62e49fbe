/*
 * Holds the volume names of an XML volumes list. The Volumes setter replaces the stored names, and
 * the getter returns a fresh copy.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NordelinServer.Adapter.Models
{
	[XmlRoot("volumes")]
	public class NordelinVolumesListResponse
	{
		private List<string> _volumes = new List<string>();

		[XmlElement("volume")]
		public string[] Volumes
		{
			get
			{
				string[] result = new string[_volumes.Count];

				_volumes.CopyTo(result);

				return result;
			}
			set
			{
				// A null array keeps the existing names.
				if (ReferenceEquals(value, null))
				{
					return;
				}
				_volumes.Clear();

				foreach (string volume in value)
				{
					_volumes.Add(volume);
				}
			}
		}
	}
}
