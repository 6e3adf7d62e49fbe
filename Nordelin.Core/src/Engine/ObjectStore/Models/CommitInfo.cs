/*
 * Describes one commit of a volume: volume id and name, parent commit id, description and commit
 * time, all fixed by the constructors. The short constructor stamps the commit with the current
 * UTC time, and ordering compares commit times only.
 */
using System;

namespace Nordelin.Core.Engine.ObjectStore.Models
{
    public class CommitInfo : IComparable
    {
        /// <summary>
        /// The second argument is forwarded as the volume name.
        /// </summary>
        public CommitInfo(
            string volumeId,
            string volumeDescription,
            string parentCommitOID,
            string description) : this(volumeId, volumeDescription, parentCommitOID, description, DateTime.UtcNow) 
        {
        }

        public CommitInfo(
            string volumeId,
            string volumeName,
            string parentCommitOID,
            string description,
            DateTime commitTime)
        {
            // Null and empty both become the empty string, so ParentCommitOID is never null after
            // construction.
            parentCommitOID = string.IsNullOrEmpty(parentCommitOID) ? string.Empty : parentCommitOID;

            this.VolumeId = volumeId;
            this.VolumeName = volumeName;
            this.ParentCommitOID = parentCommitOID;
            this.Description = description;
            this.CommitTime = commitTime;
        }

        public string VolumeId { get; private set; }
        public string VolumeName { get; private set; }
        public string ParentCommitOID { get; private set; }
        public string Description { get; private set; }
        public DateTime CommitTime { get; private set; }


        /// <summary>
        /// Earlier CommitTime sorts first; null or a non-CommitInfo argument throws
        /// ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if(obj is CommitInfo)
            {
                CommitInfo other = (CommitInfo)obj;
                return this.CommitTime.CompareTo(other.CommitTime);
            }
            throw new ArgumentException("object is not a CommitInfo");
        }
    }
}
