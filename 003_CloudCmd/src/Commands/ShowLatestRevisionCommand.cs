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

            // GetRevisionHistory has already printed the empty-history notice.
            if (revisions.Count == 0)
            {
                return;
            }

            // Index 0 is treated as the latest, relying on the store returning the newest revision
            // first.
            Nordelin.Core.Engine.AtomRepository.Models.RevisionDescription revision = revisions[0];

            Console.WriteLine("Revision:");

            DescribeRevision(revision);
        }
    }
}
