/*
 * Commits the volume's pending changes as a new revision and moves the volume to it. It first
 * refuses to run when the storage pool has no adapters or none connected. It then subscribes a
 * progress printer to file-system node change events and a stop handler to the commit processor's
 * event, starts the commit, and blocks on a ManualResetEvent until the stop handler fires. After
 * unsubscribing both handlers it reports the count and, if the commit succeeded, sets the
 * runtime's revision to the new commit OID.
 */
using System;
using Nordelin.Core.Adapters;
using Nordelin.Core.Engine.FileSystem.Models;
using Nordelin.Core.Engine.ObjectStore.Models;
using Nordelin.Core.Engine.Processors;
using Nordelin.Core.Runtime;
using Nordelin.Core.Util;

namespace CloudCmd.Commands
{
    [Command("Commit", "Commit the current changes and create a new version", new[] { "commit", "put" }, VolumeRequired = true)]
    class CommitCommand : CommandTreeNode
    {
        [CommandOption("Description", "Commit description", new[] { "d", "desc" })]
        public string Description { get; set; }

        protected override void Execute()
        {
            // Validate storage adapter requriements
            if (VolumeRuntime.StoragePool.GetAdapters().Length == 0)
            {
                Console.WriteLine("Volume has no storage adapters and at least one is required.  Please add storage using the 'pool' command before committing.");
                Console.WriteLine();
                return;
            }
            if (VolumeRuntime.StoragePool.ConnectedAdapters.Count == 0)
            {
                Console.WriteLine("Volume has no online adapters and at least one is required..  Please add storage using the 'pool' command before committing.");
                // The offline hint is printed once, at the first Tier2 adapter found, however many
                // there are.
                foreach (var adapter in VolumeRuntime.StoragePool.GetAdapters())
                {
                    if (adapter.GetTier() == StorageTier.Tier2)
                    {
                        Console.WriteLine();
                        Console.WriteLine("At least one of your adapters requires you to be online.  You may add local storage to store your data locally while offline.");
                        break;
                    }
                }
                Console.WriteLine();
                return;
            }

            // Hook up an event handler to catch changes that will be committed.
            Action<EventArgs> nodeChangeHandler = (x) =>
                {
                    NodeInfoChangeEventArgs e = (NodeInfoChangeEventArgs)x;
                    // Nodes with zero progress are skipped. "P0" multiplies by 100 and rounds to
                    // whole numbers, so 0.456 shows as 46 with the culture's percent sign.
                    if (e.NodeInfo.Progress == 0)
                        return;

                    var relPath = VolumeUtil.GetRelativeVolumePath(VolumeRuntime.FileSystemRootPath, e.Path);
                    var progress = e.NodeInfo.Progress.ToString("P0");
                    // The progress is left-aligned in five characters so the relative paths line
                    // up in one column.
                    Console.WriteLine(string.Format("{0,-5} {1}", progress, relPath));
                };

            // Perform the commit
            Console.WriteLine("Committing...");
            Console.WriteLine();

            // The current revision becomes the parent of the new commit.
            var parentOID = VolumeRuntime.Config.CurrentRevisionOID;
            var commit = new CommitInfo(VolumeRuntime.VolumeId, VolumeRuntime.Config.VolumeName, parentOID, Description);

            CommitProcessor.CommitStopEventArgs result = null;
            // The commit reports completion only through an event, so this thread waits on a
            // ManualResetEvent. WaitOne has no timeout, so it blocks until the stop handler runs,
            // and the using disposes the event afterwards.
            using (var commitDoneEvent = new System.Threading.ManualResetEvent(false))
            {
                int commitCount = 0;
                // Writes the event args and the count into the enclosing locals before signalling,
                // so both are set by the time WaitOne returns.
                Action<EventArgs> commitStopHandler = (x) =>
                {
                    result = (CommitProcessor.CommitStopEventArgs) x;
                    commitCount = result.Count;
                    commitDoneEvent.Set();
                };

                // Both handlers are attached before Commit starts, so events raised as soon as it
                // begins reach them.
                VolumeRuntime.FileSystem.NodeChangeEvents.Event += nodeChangeHandler;
                VolumeRuntime.CommitProcessor.CommitEvent.Event += commitStopHandler;


                VolumeRuntime.CommitProcessor.Commit(VolumeRuntime.FileSystemRootPath, commit);
                commitDoneEvent.WaitOne();

                // Detached after the wait so these lambdas, which capture this command's locals,
                // stop receiving runtime events.
                VolumeRuntime.CommitProcessor.CommitEvent.Event -= commitStopHandler;
                VolumeRuntime.FileSystem.NodeChangeEvents.Event -= nodeChangeHandler;

                Console.WriteLine("Commit file count: " + commitCount);

                if (commitCount == 0)
                {
                    
                    Console.WriteLine("There are no changes to commit.");
                }
                else
                {
                    Console.WriteLine("Commit success: " + result.Success);
                }

                // Only a successful commit moves the volume's current revision.
                if (result.Success)
                {
                    VolumeRuntime.SetRevision(result.CommitOID);
                }
            }
        }
    }
}
