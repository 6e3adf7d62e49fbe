/*
 * Holds one revision's commit id, parent commit id, description, creation time and owning volume,
 * each set once by the constructor. Ordering compares only CreatedAt, so sorting a list of these
 * puts the oldest revision first.
 */
using System;

namespace Nordelin.Core.Engine.AtomRepository.Models
{
    public class RevisionDescription : IComparable
    {
        public RevisionDescription(string parentCommitOID, string commitOID, string description, DateTime createdAt, string volumeId, string volumeName)
		{
            this.ParentCommitOID = parentCommitOID;
            this.CommitOID = commitOID;
            this.Description = description;
            this.CreatedAt = createdAt;
            this.VolumeId = volumeId;
            this.VolumeName = volumeName;
		}

        public string VolumeId { get; private set; }
        public string VolumeName { get; private set; }
        public string ParentCommitOID { get; private set; }
        public string CommitOID { get; private set; }
        public string Description { get; private set; }
        public DateTime CreatedAt { get; private set; }


        /// <summary>
        /// Two revisions created at the same instant compare equal even when their commit ids
        /// differ. Null or any other type fails the type test and throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if(obj is RevisionDescription)
            {
                RevisionDescription other = (RevisionDescription)obj;
                return this.CreatedAt.CompareTo(other.CreatedAt);
            }
            throw new ArgumentException("object is not a RevisionDescription");
        }
    }
}
