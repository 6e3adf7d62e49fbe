/*
 * Compares SyncRequest values by the object ID and all four tier bounds, so a hashed set treats
 * equal requests as one entry.
 */
using System;
using System.Collections.Generic;

using Nordelin.Core.Engine.Processors.Models;

namespace Nordelin.Core.Engine.Processors
{
    public class SyncRequestCompare : IEqualityComparer<SyncRequest>
    {
        public bool Equals(SyncRequest f1, SyncRequest f2)
        {
            // equivalence is based on ALL of the SyncRequest properties having the same value
            return (f1.ObjectId == f2.ObjectId
                && f1.GraphNodeMinTier == f2.GraphNodeMinTier
                && f1.GraphNodeMaxTier == f2.GraphNodeMaxTier
                && f1.FileDataMinTier == f2.FileDataMinTier
                && f1.FileDataMaxTier == f2.FileDataMaxTier);
        }

        public int GetHashCode(SyncRequest fi)
        {
            // The fields are joined with no separator, so tiers 1 and 23 give the same string as
            // 12 and 3. Such collisions only slow lookups, because Equals still decides equality.
            string combinedFields = String.Format("{0}{1}{2}{3}{4}",
                fi.HaveObjectId ? fi.ObjectId : String.Empty,
                fi.GraphNodeMinTier,
                fi.GraphNodeMaxTier,
                fi.FileDataMinTier,
                fi.FileDataMaxTier);

            return (combinedFields.GetHashCode());
        }
    }
}
