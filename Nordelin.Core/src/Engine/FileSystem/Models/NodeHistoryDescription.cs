/*
 * Pairs an object id, fixed at construction, with a timestamp that stays writable, describing one
 * history entry.
 */
using System;

namespace Nordelin.Core.Engine.FileSystem.Models
{
    public class NodeHistoryDescription
    {
        public readonly string ObjectId;
        public DateTime Timestamp;

        public NodeHistoryDescription(string objectId, DateTime timestamp)
        {
            this.ObjectId = objectId;
            this.Timestamp = timestamp;
        }
    }
}
