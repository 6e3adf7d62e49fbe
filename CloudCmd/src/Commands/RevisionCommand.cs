/*
 * Base class for the revision subcommands: it fetches the revision history from the object store
 * and prints a single revision.
 */
using System;
using System.Collections.Generic;

namespace CloudCmd.Commands
{
    [Command("Revision", "Revision commands", new string[] { "rev", "revision" })]
    abstract class RevisionCommand : CommandTreeNode
    {
        protected List<Nordelin.Core.Engine.AtomRepository.Models.RevisionDescription> GetRevisionHistory()
        {
            List<Nordelin.Core.Engine.AtomRepository.Models.RevisionDescription> revisions = VolumeRuntime.ObjectStore.GetRevisionHistory();

            // An empty history is only reported here. The empty list is still returned, so each
            // caller must handle a count of zero itself.
            if (revisions.Count == 0)
            {
                Console.WriteLine("There is no revision history!");
            }

            return revisions;
        }


        protected void DescribeRevision(Nordelin.Core.Engine.AtomRepository.Models.RevisionDescription revision)
        {
            Console.WriteLine(string.Format("CommitOID: {0}", revision.CommitOID));
            Console.WriteLine(string.Format("Created At: {0}", revision.CreatedAt));
            Console.WriteLine(string.Format("Description: {0}", revision.Description));
            Console.WriteLine();
        }
    }
}
