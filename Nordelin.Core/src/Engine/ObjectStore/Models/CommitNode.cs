using System.IO;
using Nordelin.Core.Util;

namespace Nordelin.Core.Engine.ObjectStore.Models {
	public class CommitNode : GraphNode {
		/// <summary>
		/// Written first in the control block and checked on load.
		/// </summary>
		public const uint MAGIC_COOKIE = 0xE5E6E365;
		private CommitNode(string rootDirectoryNode, CommitInfo commitInfo) {
			RootDirectoryOID = rootDirectoryNode;
			this.Info = commitInfo;
		}

		public CommitInfo Info { get; private set; }
		public string RootDirectoryOID { get; private set; }

		/// <summary>
		/// Fields are read in the same order CreateControlBlock writes them; changing either order
		/// breaks stored commits.
		/// </summary>
		public static CommitNode Load(string objectId, byte[] data) {
			CommitNode node;
			using (var ms = new BinaryReader(new MemoryStream(data))) {
				int cursor = 0;
				SerializerUtil.DeserializeAndVerifyMagicCookie(ms, ref cursor, MAGIC_COOKIE);
				var rootDirOID = SerializerUtil.DeserializeString(ms, ref cursor);
				var volumeId = SerializerUtil.DeserializeString(ms, ref cursor);
				var volumeName = SerializerUtil.DeserializeString(ms, ref cursor);
				var parentCommitOID = SerializerUtil.DeserializeString(ms, ref cursor);
				var description = SerializerUtil.DeserializeString(ms, ref cursor);
				var commitTime = SerializerUtil.DeserializeDateTime(ms, ref cursor);
				var commitInfo = new CommitInfo(volumeId, volumeName, parentCommitOID, description, commitTime);
				node = new CommitNode(rootDirOID, commitInfo);
				// The id is taken from the caller, not recomputed from the data.
				node.ObjectId = objectId;
			}
			return node;
		}

		protected override byte[] CreateControlBlock() {
			var ms = new MemoryStream();
			using (var sw = new BinaryWriter(ms)) {
				SerializerUtil.SerializeMagicCookie(sw, MAGIC_COOKIE);
				SerializerUtil.SerializeString(sw, RootDirectoryOID);
				SerializerUtil.SerializeString(sw, Info.VolumeId);
				SerializerUtil.SerializeString(sw, Info.VolumeName);
				SerializerUtil.SerializeString(sw, Info.ParentCommitOID);
				SerializerUtil.SerializeString(sw, Info.Description);
				SerializerUtil.SerializeDateTime(sw, Info.CommitTime);
			}
			// ToArray still works after the writer disposes the stream.
			return ms.ToArray();
		}

		protected override void ComputeObjectId() {
			ControlBlock = CreateControlBlock();
			ControlBlockLength = ControlBlock.Length;
			// The id is the "commit" prefix plus the hash of the serialized fields, so two commits
			// with identical fields share one id.
			ObjectId = "commit" + CryptoUtil.ComputeHashAsHexString(ControlBlock);
		}

		public static CommitNode Create(string rootDirOID, CommitInfo commitInfo) {
			CommitNode node = new CommitNode(rootDirOID, commitInfo);
			node.ComputeObjectId();
			return node;
		}
	}
}
