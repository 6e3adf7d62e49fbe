/*
 * Implements the update command. Assemble rebuilds the atom map, assembles the revision history
 * and compares the newest revision with the one recorded in the volume config, and it assembles
 * that revision's tree only when the two differ. Execute reports the outcome, and when a newer
 * revision exists, SyncToLatestRevision moves the file system to it and records it.
 */
using System;

namespace CloudCmd.Commands
{
    [Command("Update", "Update the workspace to the latest revision", new[] {"up", "update"}, VolumeRequired = true)]
    class UpdateCommand : CommandTreeNode
    {
        // Failed covers any failed step and the case of no revision. SuccessLatest means the
        // newest revision already matches the config. SuccessNotLatest means a newer tree was
        // assembled and the sync can proceed.
        enum AssembleResult
        {
            Failed,
            SuccessLatest,
            SuccessNotLatest
        }

        protected override void Execute()
        {
            Console.WriteLine("Retrieving volume meta data...");
            AssembleResult assembleResult = Assemble();
            switch (assembleResult)
            {
                case AssembleResult.Failed:
                    Console.WriteLine("Failed to assemble");
                    return;
                case AssembleResult.SuccessLatest:
                    Console.WriteLine("Already at latest revision");
                    return;

                case AssembleResult.SuccessNotLatest:
                    Console.WriteLine("Updating to latest revision");
                    var result = this.SyncToLatestRevision();
                    if (result)
                    {
                        Console.WriteLine("Success");
                    }
                    else
                    {
                        Console.WriteLine("Failed");
                    }
                    break;
            }
        }

        private AssembleResult Assemble()
        {
            VolumeRuntime.AtomRepository.RebuildAtomMap();
            bool result = VolumeRuntime.SyncProcessor.AssembleRevisionHistory(); 
            if (!result)
            {
                return AssembleResult.Failed;
            }
            // A null result means no revision was found, which is treated as a failure.
            var revision = VolumeRuntime.ObjectStore.GetMostRecentRevision();
            if (revision == null)
            {
                return AssembleResult.Failed;
            }
            // When the commit IDs match, Assemble returns here without assembling a tree.
            if (revision.CommitOID == VolumeRuntime.Config.CurrentRevisionOID)
            {
                return AssembleResult.SuccessLatest;
            }
            result = VolumeRuntime.SyncProcessor.AssembleRevisionTree(VolumeRuntime.FileSystemRootPath, revision.CommitOID);
            if (!result)
            {
                return AssembleResult.Failed;
            }
            return AssembleResult.SuccessNotLatest;
        }

        private bool SyncToLatestRevision()
        {
            // The newest revision is looked up again here instead of being passed from Assemble,
            // and the method returns false if none is found.
            var revision = VolumeRuntime.ObjectStore.GetMostRecentRevision();
            if (revision == null)
            {
                return false;
            }
            // The files are synced to the commit first, and only after that is the commit recorded
            // as the current revision.
            VolumeRuntime.FileSystem.SyncToRevision(revision.CommitOID);
            VolumeRuntime.SetRevision(revision.CommitOID);
            return true;
        }
    }
}
