/*
 * Deserializes an <atoms> XML list into a private list of atoms and turns each atom's id into an
 * AtomDescription for callers. Deserialization stores the elements through the Atoms setter, and
 * both getters build new arrays, so changing a returned array leaves the stored list untouched.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Nordelin.Core.Adapters.Models;

namespace NormeTix.Adapter.Models
{
    [XmlRoot("atoms")]
    public class NebulaAtomsListResponse
    {
        private readonly List<NebulaAtom> _atoms = new List<NebulaAtom>();

        public AtomDescription[] AtomDescriptions
        {
            get 
            {
                AtomDescription[] descriptions = new AtomDescription[_atoms.Count];
                for (int i = 0; i < _atoms.Count; i++)
                {
                    descriptions[i] = new AtomDescription(_atoms[i].AtomId);
                }
                return descriptions;
            }
        }

        [XmlElement("atom")]
        public NebulaAtom[] Atoms
        {
            get
            {
                NebulaAtom[] newAtoms = new NebulaAtom[_atoms.Count];
                _atoms.CopyTo(newAtoms);
                return newAtoms;
            }

            set
            {
                // Assigning null keeps the current atoms instead of clearing them.
                if (value == null)
                {
                    return;
                }
                _atoms.Clear();
                foreach (NebulaAtom atom in value)
                {
                    _atoms.Add(atom);
                }
            }
        }
    }
}
