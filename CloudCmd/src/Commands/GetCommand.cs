/*
 * Implements the get/pull command. It resolves TargetPath to a node in the volume's file system,
 * prepares an export of that directory or file through ExportProcessor, and waits for the export
 * to complete. While it waits, it prints progress for each node change that the file system
 * reports.
 */
using System;
using Nordelin.Core;
using Nordelin.Core.Runtime;
using Nordelin.Core.Engine.FileSystem.Models;

namespace CloudCmd.Commands
{
    [Command("Get", "Get file or directory contents", new[] {"get", "pull"}, VolumeRequired = true)]
    class GetCommand : CommandTreeNode
	{
        // PopulateNodeOptions fills this from -p or --path. It is not Required, so it stays null
        // when neither option is given.
        [CommandOption("Path", "Path to the file or directory to get", new[] { "p", "path"})]
        public string TargetPath { get; set; }

		protected override void Execute ()
		{
            string path = TargetPath;

            // path is passed by reference, so the later messages use whatever form
            // GetNodeInfoFromPath leaves in it.
            var info = GetNodeInfoFromPath(ref path);
            if (info == null)
            {
                Console.WriteLine("{0} not found in volume.", path);
                return;
            }

            var progressHandler = new Action<EventArgs>((x) =>
            {
                NodeInfoChangeEventArgs args = (NodeInfoChangeEventArgs)x;
                // Events with zero progress are skipped. Other events print the progress as a
                // percentage with no decimals, padded to 5 columns, followed by the
                // volume-relative path.
                if (args.NodeInfo.Progress == 0)
                {
                    return;
                }
                string relativePath = VolumeUtil.GetRelativeVolumePath(VolumeRuntime.FileSystemRootPath, args.Path);
                string progress = args.NodeInfo.Progress.ToString("P0");   
                Console.WriteLine(String.Format("{0,-5} {1}", progress, relativePath));
            });
            Console.WriteLine("Retrieving path: " + VolumeUtil.GetRelativeVolumePath(VolumeRuntime.FileSystemRootPath, path));
            Console.WriteLine();
            // The handler is subscribed before the export is prepared so that early changes are
            // shown, and it is removed only after WaitForCompletion returns.
            VolumeRuntime.FileSystem.NodeChangeEvents.Event += progressHandler;
            if (info is DirectoryNodeInfo)
            {
                VolumeRuntime.ExportProcessor.PrepareExport((DirectoryNodeInfo)info, path);
            }
            else if (info is FileNodeInfo)
            {
                FileNodeInfo fileInfo = (FileNodeInfo)info;
                bool result = VolumeRuntime.ExportProcessor.PrepareExport(fileInfo, path, true);
                if (!result)
                {
                    Console.WriteLine("Failed to export!");
                }
            }
            VolumeRuntime.ExportProcessor.WaitForCompletion();
            VolumeRuntime.FileSystem.NodeChangeEvents.Event -= progressHandler;
        }
    }
}
