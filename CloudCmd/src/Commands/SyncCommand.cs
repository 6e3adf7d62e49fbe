/*
 * Pushes every revision to storage, then reports how complete each online adapter is. Execute
 * attaches two handlers: one prints each changed node path, and one signals a wait handle on a
 * sync event. It then starts SyncAllRevisions and blocks until the handle is set. ReportHealth
 * rebuilds the atom map and compares expected atoms with present ones for each adapter.
 */
using System;
using System.Linq;

using Nordelin.Core.Adapters;
using Nordelin.Core.Runtime;
using Nordelin.Core.Config;
using Nordelin.Core.Engine.FileSystem.Models;

namespace CloudCmd.Commands
{
    [Command("Sync", "Storage synchronization commands", new string[] { "sync", "push" }, VolumeRequired = true)]
    class SyncCommand : CommandTreeNode
    {
        protected override void Execute()
        {
            // The event is created unsignalled and stays set once signalled, so a sync event
            // raised before WaitOne is reached still releases the wait.
            System.Threading.ManualResetEvent syncDoneEvent = new System.Threading.ManualResetEvent(false);

            Console.WriteLine("Syncing storage:");
            Console.WriteLine();

            Console.WriteLine(string.Format("{0,-10}{1}", "MinTier:", CoreSettings.Instance.UpdateStorageMinTier));
            // The maximum tier shown is the fixed Tier2 value, not a setting.
            Console.WriteLine(string.Format("{0,-10}{1}", "MaxTier:", StorageTier.Tier2));

            Console.WriteLine();

            Action<EventArgs> updatedNodeCallback = x =>
            {
                // The cast assumes node change events carry NodeInfoChangeEventArgs. Any other
                // argument type throws InvalidCastException inside the handler.
                NodeInfoChangeEventArgs args = (NodeInfoChangeEventArgs)x;
                Console.WriteLine(VolumeUtil.GetRelativeVolumePath(VolumeRuntime.FileSystemRootPath, args.Path));
            };

            // Any event raised on SyncEvent counts as completion, and its arguments are ignored.
            Action<EventArgs> syncCompleteCallback = x =>
            {
                syncDoneEvent.Set();
            };

            // The handlers are attached before the sync starts, so events raised while
            // SyncAllRevisions runs are not missed.
            VolumeRuntime.FileSystem.NodeChangeEvents.Event += updatedNodeCallback;
            VolumeRuntime.SyncProcessor.SyncEvent.Event += syncCompleteCallback;

            try
            {
                VolumeRuntime.SyncProcessor.SyncAllRevisions(VolumeRuntime.FileSystemRootPath);

                // This wait has no timeout, so if no sync event is ever raised the command does
                // not return.
                syncDoneEvent.WaitOne();
            }
            finally
            {
                // Handlers are detached after the wait, or when the sync throws, so later file
                // system activity does not print or set the event again.
                VolumeRuntime.SyncProcessor.SyncEvent.Event -= syncCompleteCallback;
                VolumeRuntime.FileSystem.NodeChangeEvents.Event -= updatedNodeCallback;
                syncDoneEvent.Close();
            }

            Console.WriteLine();

            ReportHealth();
        }

        void ReportHealth()
        {
            Console.WriteLine("Scanning the online adapters and determine the volume health...");
            
            // The atom map is rebuilt before the health check reads it.
            VolumeRuntime.AtomRepository.RebuildAtomMap();

            bool volHealthComplete = true;

            bool fullScan;
            var health = VolumeRuntime.AtomRepository.DetermineVolumeHealth(out fullScan);
            // A partial scan only triggers a warning; the results for each adapter are still
            // printed.
            if (fullScan == false)
            {
                Console.WriteLine("Not able to scan all versions.  Results are not conclusive.");
            }

            foreach (var kvp in health.AdapterHealth)
            {
                Console.Write(string.Format("Adapter: {0} ", kvp.Key));

                var adapterReport = kvp.Value;

                // An adapter counts as complete only when the counts match and both lists are
                // empty.
                if (adapterReport.ExpectedCount == adapterReport.PresentCount && adapterReport.Missing.Count == 0 && adapterReport.Surplus.Count == 0)
                {
                    Console.WriteLine("is complete");
                }
                else
                {
                    volHealthComplete = false;

                    // Surplus takes precedence: an adapter with both extra and missing atoms
                    // reports only the extras.
                    if (adapterReport.Surplus.Count > 0)
                    {
                        Console.WriteLine(string.Format("has {0} atoms more than expected.", adapterReport.Surplus.Count));
                        // Atoms are listed one by one only up to nine. With 12 extras, only the
                        // count line is printed.
                        if (adapterReport.Surplus.Count < 10)
                        {
                            foreach (var atom in adapterReport.Surplus)
                            {
                                Console.WriteLine("Extra: {0}", atom);
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine(string.Format("has {0} missing atoms.", adapterReport.Missing.Count));
                        if (adapterReport.Missing.Count < 10)
                        {
                            foreach (var atom in adapterReport.Missing)
                            {
                                Console.WriteLine("Missing: {0}", atom);
                            }
                        }
                    }
                }
            }

            // This stays true when there are no adapters at all, so an empty report still says
            // fully synced.
            if (volHealthComplete == true)
            {
                Console.WriteLine("All online adapters are fully synced.");
            }
            else
            {
                Console.WriteLine("The volume requires syncing...");
                Console.WriteLine();
            }
        }


    }
}
