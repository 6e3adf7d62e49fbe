/*
 * Prints only the newest revision, which is the last entry of the history list.
 */
using System;
using System.Collections.Generic;

namespace CloudCmd.Commands
{
    [Command("Latest", "Show latest revision", new string[] { "latest", "last" }, VolumeRequired = true)]
    class ShowLatestRevisionCommand : RevisionCommand
    {
        protected override void Execute()
        {
            List<Nordelin.Core.Engine.AtomRepository.Models.RevisionDescription> revisions = GetRevisionHistory();

            // GetRevisionHistory has already reported an empty history, and returning here keeps
            // the index below from being minus one.
            if (revisions.Count == 0)
            {
                return;
            }

            // The store returns the revisions oldest first, so the last one is the latest.
            Nordelin.Core.Engine.AtomRepository.Models.RevisionDescription revision = revisions[revisions.Count - 1];

            Console.WriteLine("Revision:");

            DescribeRevision(revision);
        }
    }
}
