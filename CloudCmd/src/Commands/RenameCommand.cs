/*
 * Renames a file or directory within its own folder in the volume. Execute rejects a new name that
 * contains the directory separator, resolves the target through GetNodeInfoFromPath, and prints
 * the volume-relative old and new paths. It then calls FileSystem.MoveNode with the resolved path
 * and the bare new name.
 */
using System;
using System.IO;
using Nordelin.Core.Engine.FileSystem.Models;
using Nordelin.Core.Runtime;

namespace CloudCmd.Commands
{
    [Command("Rename", "Rename file(s) or directory", new[] {"ren", "rename"}, VolumeRequired = true)]
    class RenameCommand : CommandTreeNode
    {
        [CommandOption("path", "Path to the file or directory to rename", new[] {"p", "path"}, Required = true)]
        public string TargetPath { get; set; }

        [CommandOption("NewName", "New name of file or directory", new[] { "n", "new-name" }, Required = true)]
        public string NewName { get; set; }

        protected override void Execute()
        {
            // check for new name contains path where we do not handle in mv

            if (NewName.Contains(Path.DirectorySeparatorChar.ToString()))
            {
                Console.WriteLine("Renaming to other folders is currently not supported.");
                return;
            }

            // Resolve target path to full if necessary

            string targetPath = TargetPath;
            // ref updates targetPath to the resolved path when the given one was relative.
            FileSystemNodeInfoBase nodeInfoBase = GetNodeInfoFromPath(ref targetPath);

            if (nodeInfoBase == null)
            {
                Console.WriteLine("{0} not found in volume.", targetPath);
                return;
            }

            var curPath = VolumeUtil.GetRelativeVolumePath(VolumeRuntime.FileSystemRootPath, targetPath);
            // The printed new path keeps the old parent folder: docs/a.txt renamed to b.txt prints
            // as docs/b.txt, with the platform separator.
            var newPath = Path.Combine(Path.GetDirectoryName(curPath), NewName);
            Console.WriteLine("Renaming " + curPath + " to " + newPath);
            Console.WriteLine();

            // rename node
            VolumeRuntime.FileSystem.MoveNode(nodeInfoBase, targetPath, NewName, true);
        }
    }
}
