/*
 * Holds a single atom id, which is set either through the constructor or later through the
 * property.
 */
namespace Nordelin.Core.Adapters.Models
{
    public class AtomDescription
    {
        public AtomDescription() { }
        public AtomDescription(string atomId)
        {
            AtomId = atomId;
        }
        public string AtomId { get; set; }
    }
}
