/*
 * Collects health results for a volume in a dictionary keyed by int and reduces them to one
 * healthy-or-not verdict. Each AdapterHealth holds expected and present counts plus sets of ids
 * that are missing or surplus.
 */
using System.Collections.Generic;

namespace Nordelin.Core.Engine.AtomRepository.Models
{
    public class VolumeHealth
    {
        public VolumeHealth()
        {
            AdapterHealth = new Dictionary<int, AdapterHealth>();
        }
        public HashSet<string> ExpectedSet { get; set; }
        public Dictionary<int, AdapterHealth> AdapterHealth { get; private set; }

        /// <summary>
        /// Returns true if the remote repositories have everything they are supposed to have.
        /// </summary>
        /// <returns></returns>
        public bool IsAllHealthy()
        {
            var allHealthy = true;

            foreach (var kvp in AdapterHealth)
            {
                var health = kvp.Value;

                // Surplus and Missing must be set before this runs, since their Count is read. The
                // first mismatch ends the loop, and an empty dictionary yields true.
                if (health.ExpectedCount != health.PresentCount || health.Missing.Count != 0 || health.Surplus.Count != 0)
                {
                    allHealthy = false;
                    break;
                }
            }

            return allHealthy;
        }
    }

    public class AdapterHealth
    {
        public int ExpectedCount { get; set; }
        public int PresentCount { get; set; }
        public HashSet<string> Surplus { get; set; }
        public HashSet<string> Missing { get; set; }
    }
}
