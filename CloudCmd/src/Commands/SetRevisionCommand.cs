/*
 * Moves the volume to the revision chosen by commit id. The id is looked up in the full history,
 * the match is printed, and the file system is synced to that commit before the runtime records it
 * as the current revision.
 */
using System;
using System.Collections.Generic;

namespace CloudCmd.Commands
{
    [Command("Set", "Set revision", new string[] { "set" }, VolumeRequired = true)]
    class SetRevisionCommand : RevisionCommand
    {
        [CommandOption("Id", "Commit Id to set the revision to", new string[] { "id" }, Required = true)]
        public string Id { get; set; }

        protected override void Execute()
        {
            List<Nordelin.Core.Engine.AtomRepository.Models.RevisionDescription> revisions = GetRevisionHistory();

            Nordelin.Core.Engine.AtomRepository.Models.RevisionDescription revision = null;
            for (int i = 0; i < revisions.Count; i++)
            {
                // This is an exact, case-sensitive string match and the first matching entry wins.
                // An empty history leaves revision null, so both the no-history and not-found
                // messages are printed.
                if (revisions[i].CommitOID == this.Id)
                {
                    revision = revisions[i];
                    break;
                }
            }

            if (revision == null)
            {
                Console.WriteLine(string.Format("Revision not found: {0}", this.Id));
                return;
            }

            Console.WriteLine("Setting Volume to revision:");
            Console.WriteLine(string.Format("CommitOID: {0}", revision.CommitOID));
            Console.WriteLine(string.Format("Created At: {0}", revision.CreatedAt));
            Console.WriteLine(string.Format("Description: {0}", revision.Description));
            Console.WriteLine();

            // Syncing comes first. If it throws, SetRevision is never reached and the recorded
            // revision stays unchanged.
            VolumeRuntime.FileSystem.SyncToRevision(revision.CommitOID);
            VolumeRuntime.SetRevision(revision.CommitOID);
        }
    }
}
