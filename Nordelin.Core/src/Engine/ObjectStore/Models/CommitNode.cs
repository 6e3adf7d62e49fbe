/*
 * Serializes a commit, meaning its root directory object id and its commit metadata, into a byte
 * block, and reads it back. Create builds the node and sets its ObjectId to "commit" followed by
 * the hash of that block. Load parses stored bytes and takes the ObjectId from its caller instead
 * of computing it again. Load must read fields in the same order that CreateControlBlock writes
 * them, after the magic cookie.
 */
using System.IO;
using Nordelin.Core.Util;

namespace Nordelin.Core.Engine.ObjectStore.Models {
	public class CommitNode : GraphNode {
		public const uint MAGIC_COOKIE = 0xE5E6E365;
		private CommitNode(string rootDirectoryOID, CommitInfo commitInfo) {
			RootDirectoryOID = rootDirectoryOID;
			this.Info = commitInfo;
		}

		public CommitInfo Info { get; private set; }
		public string RootDirectoryOID { get; private set; }

		public static CommitNode Load(string objectId, byte[] data) {
			CommitNode node;
			using (var reader = new BinaryReader(new MemoryStream(data))) {
				int cursor = 0;
				// The cursor is passed by ref so that each deserialize call can move it forward
				// past the field it just read.
				SerializerUtil.DeserializeAndVerifyMagicCookie(reader, ref cursor, MAGIC_COOKIE);
				var rootDirOID = SerializerUtil.DeserializeString(reader, ref cursor);
				var volumeId = SerializerUtil.DeserializeString(reader, ref cursor);
				var volumeName = SerializerUtil.DeserializeString(reader, ref cursor);
				var parentCommitOID = SerializerUtil.DeserializeString(reader, ref cursor);
				var description = SerializerUtil.DeserializeString(reader, ref cursor);
				var commitTime = SerializerUtil.DeserializeDateTime(reader, ref cursor);
				var commitInfo = new CommitInfo(volumeId, volumeName, parentCommitOID, description, commitTime);
				node = new CommitNode(rootDirOID, commitInfo);
				node.ObjectId = objectId;
			}
			return node;
		}

		protected override byte[] CreateControlBlock() {
			var ms = new MemoryStream();
			using (var writer = new BinaryWriter(ms)) {
				SerializerUtil.SerializeMagicCookie(writer, MAGIC_COOKIE);
				SerializerUtil.SerializeString(writer, RootDirectoryOID);
				SerializerUtil.SerializeString(writer, Info.VolumeId);
				SerializerUtil.SerializeString(writer, Info.VolumeName);
				SerializerUtil.SerializeString(writer, Info.ParentCommitOID);
				SerializerUtil.SerializeString(writer, Info.Description);
				SerializerUtil.SerializeDateTime(writer, Info.CommitTime);
			}
			// ToArray is called after the using block has closed the writer, so the data is
			// flushed first, and MemoryStream still allows ToArray once it is closed.
			return ms.ToArray();
		}

		protected override void ComputeObjectId() {
			ControlBlock = CreateControlBlock();
			ControlBlockLength = ControlBlock.Length;
			// The id is a hash of the serialized block, so two commits whose fields all match,
			// including CommitTime, get the same id.
			ObjectId = "commit" + CryptoUtil.ComputeHashAsHexString(ControlBlock);
		}

		public static CommitNode Create(string rootDirOID, CommitInfo commitInfo) {
			CommitNode node = new CommitNode(rootDirOID, commitInfo);
			node.ComputeObjectId();
			return node;
		}
	}
}
