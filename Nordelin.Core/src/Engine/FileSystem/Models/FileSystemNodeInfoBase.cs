using System;

namespace Nordelin.Core.Engine.FileSystem.Models {
	public class FileSystemNodeInfoBase {
		public string ParentId { get; set; }
		public string ObjectId { get; set; }
		public string Name { get; set; }
		public DateTime LastWriteTime { get; set; }
		public FileNodeCloudHealth CloudHealth { get; set; }
		public FileNodeLocalState LocalState { get; set; }
		public double Progress { get; set; }
		public bool IsRetrieving { get; set; }
		public bool IsCommitting { get; set; }
		/// <summary>
		/// Any local state other than Unmodified or Cloud, including Deleted and Moved, counts as needing
		/// a commit.
		/// </summary>
		public bool NeedsCommit { get { return LocalState != FileNodeLocalState.Unmodified && LocalState != FileNodeLocalState.Cloud; } }
		public bool IsDeleted { get { return LocalState == FileNodeLocalState.Deleted; } }
		public bool IsMoved { get { return LocalState == FileNodeLocalState.Moved; } }
	}
}
