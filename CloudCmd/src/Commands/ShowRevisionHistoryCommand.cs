/*
 * Prints every revision in the order the store returns it, each through DescribeRevision.
 */
using System;
using System.Collections.Generic;

namespace CloudCmd.Commands
{
    [Command("History", "Show revision history", new string[] { "history", "log" }, VolumeRequired = true)]
    class ShowRevisionHistoryCommand : RevisionCommand
    {
        protected override void Execute()
        {
            Console.WriteLine("Revision History: ");
            Console.WriteLine();

            List<Nordelin.Core.Engine.AtomRepository.Models.RevisionDescription> revisions = GetRevisionHistory();

            // With an empty history, the header is followed only by the base class's no-history
            // message.
            for (int i = 0; i < revisions.Count; i++)
            {
                DescribeRevision(revisions[i]);
            }
        }
    }
}
