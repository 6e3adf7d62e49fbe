/*
 * Holds the atom elements of an XML atoms list and turns them into AtomDescription values. The XML
 * serializer fills the list through the Atoms setter, and both getters build fresh arrays.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using Nordelin.Core.Adapters.Models;

namespace NordelinServer.Adapter.Models
{
	[XmlRoot("atoms")]
	public class NordelinAtomsListResponse
	{
		private readonly List<NordelinAtom> _atoms = new List<NordelinAtom>();

		public AtomDescription[] AtomDescriptions
		{
			get
			{
				AtomDescription[] result = new AtomDescription[_atoms.Count];

				for (int i = 0; i < _atoms.Count; i++)
				{
					// Only the atom ID is carried over, so the atom's data text is dropped.
					result[i] = new AtomDescription(_atoms[i].AtomId);
				}

				return result;
			}
		}

		[XmlElement("atom")]
		public NordelinAtom[] Atoms
		{
			get
			{
				NordelinAtom[] result = new NordelinAtom[_atoms.Count];

				_atoms.CopyTo(result);

				return result;
			}
			set
			{
				// A null array keeps the current atoms instead of clearing them.
				if (ReferenceEquals(value, null))
				{
					return;
				}

				_atoms.Clear();
				foreach (NordelinAtom atom in value)
				{
					_atoms.Add(atom);
				}
			}
		}
	}
}
