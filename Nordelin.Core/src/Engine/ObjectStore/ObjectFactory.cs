/*
 * Static entry points that build commit, directory and file nodes. Each method passes its
 * arguments unchanged to that node type's own Create method.
 */
using System;
using System.Collections.Generic;
using Nordelin.Core.Engine.AtomRepository.Models;
using Nordelin.Core.Engine.ObjectStore.Models;

namespace Nordelin.Core.Engine.ObjectStore {
	public static class ObjectFactory {
		public static CommitNode CreateCommitNode(string rootDirOID, CommitInfo commitInfo) {
			// CommitNode.Create computes the object id and control block before it returns, so the
			// node comes back with its id set.
			return CommitNode.Create(rootDirOID, commitInfo);
		}
		public static DirectoryNode CreateDirectoryNode(string name, List<string> fileOIDList, List<string> subDirOIDList, DateTime lastAccessTime, DateTime lastWriteTime, DateTime creationTime) {
			return DirectoryNode.Create(name, fileOIDList, subDirOIDList, lastAccessTime, lastWriteTime, creationTime);
		}
		public static FileNode CreateFileNode(string parentID, string fileName, long fileSize, DateTime lastAccessTime, DateTime lastWriteTime, DateTime creationTime, AtomCatalog catalog) {
			return FileNode.Create(parentID, fileName, fileSize, lastAccessTime, lastWriteTime, creationTime, catalog);
		}
	}
}
