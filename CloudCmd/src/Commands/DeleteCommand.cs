/*
 * Deletes one file or directory from the volume. The path is resolved to a node. If no node is
 * found, that is reported and the command ends. Otherwise the path relative to the volume root is
 * printed and the node is deleted through the volume's file system.
 */
using System;
using System.Linq;

using Nordelin.Core.Runtime;

namespace CloudCmd.Commands
{
    [Command("Delete", "Delete file(s) or directory from revision", new string[] { "del", "delete" }, VolumeRequired = true)]
    class DeleteCommand : CommandTreeNode
    {
        [CommandOption("Path", "Path to the file or directory to delete", new string[] { "p", "path" }, Required = true)]
        public string TargetPath { get; set; }

        protected override void Execute()
        {
            string targetPath = TargetPath;

            // targetPath is passed by ref, so the helper may rewrite it; later lines use the
            // rewritten form.
            var node = GetNodeInfoFromPath(ref targetPath);
            // A null node means nothing matched. The message shows the path as the helper left it,
            // and nothing is deleted.
            if (node == null)
            {
                Console.WriteLine("{0} not found in volume.", targetPath);
                return;
            }

            string volumePath = VolumeUtil.GetRelativeVolumePath(VolumeRuntime.FileSystemRootPath, targetPath);

            Console.WriteLine("Deleting " + volumePath);
            Console.WriteLine();

            VolumeRuntime.FileSystem.DeleteNode(node, targetPath);
        }
    }
}
