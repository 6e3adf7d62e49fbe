/*
 * Lists a volume directory, or a single file, in a layout like a console dir listing. Execute
 * resolves the target through GetNodeInfoFromPath and prints the volume name, id and current
 * revision. For a directory it prints subdirectory rows and then file rows from
 * FileSystem.FindFiles; for a file it prints just that file's row. Each row's status column joins
 * a local-state mark and, for items not in the Cloud state, a cloud-health mark. Sizes and times
 * come from the local disk when the file exists there, and from the stored node otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Nordelin.Core.Engine.FileSystem.Models;
using Nordelin.Core.Runtime;

namespace CloudCmd.Commands
{
    [Command("Dir", "Show a directory listing of the specified path", new[] { "dir" }, VolumeRequired = true)]
    class DirCommand : CommandTreeNode
    {
        // Gives a two-digit month, day and year and a 12-hour time with an AM/PM marker.
        const string c_datetime = "{0:MM/dd/yy hh:mm tt}";
        // 1 << 30 is 1,073,741,824 and 1 << 20 is 1,048,576, the binary GB and MB thresholds used
        // by FileSizeToString.
        const double c_gb = 1 << 30;
        const double c_mb = 1 << 20;

        // A fixed en-US culture, with user overrides ignored, keeps comma grouping and a dot
        // decimal point whatever the machine's culture is.
        private static readonly NumberFormatInfo _nfi = new CultureInfo("en-US", false).NumberFormat;

        [CommandOption("Path", "Path to the file or directory to get", new[] { "p", "path" })]
        public string TargetPath { get; set; }

        [CommandOption("Show Deleted", "Show deleted items", new[] { "show-deleted" })]
        public bool ShowDeleted { get; set; }

        protected override void Execute()
        {
            // Resolve target path to full if necessary

            string targetPath = TargetPath;
            // targetPath is updated by ref to the path actually resolved, so the messages and the
            // listing below use it.
            var nodeInfoBase = GetNodeInfoFromPath(ref targetPath);

            if (nodeInfoBase == null)
            {
                Console.WriteLine("{0} not found in volume.", targetPath);
                return;
            }

            // Output volume information

            Console.WriteLine(string.Format("{0,-14}{1}", "Volume Name: ", VolumeRuntime.Config.VolumeName));
            Console.WriteLine(string.Format("{0,-14}{1}", "Volume Id: ", VolumeRuntime.Config.VolumeId));
            Console.WriteLine(string.Format("{0,-14}{1}", "Revision Id: ", VolumeRuntime.Config.CurrentRevisionOID));
            Console.WriteLine();

            // Output directory information
            var curPath = VolumeUtil.GetRelativeVolumePath(VolumeRuntime.FileSystemRootPath, targetPath);
            Console.WriteLine("Directory of : " + curPath);
            Console.WriteLine();

            if (nodeInfoBase is DirectoryNodeInfo)
            {
                var directoryNodeInfo = nodeInfoBase as DirectoryNodeInfo;

                List<FileNodeInfo> filesFound;
                List<DirectoryNodeInfo> directoriesFound;

                // ShowDeleted is negated into the flag that leaves deleted items out, so deleted
                // items are listed only when ShowDeleted is set.
                VolumeRuntime.FileSystem.FindFiles(directoryNodeInfo, targetPath, !ShowDeleted, out filesFound, out directoriesFound);

                foreach (var item in directoriesFound)
                {
                    // The format arguments are reordered so the status mark (2) comes first, then
                    // the size column (1) holding <DIR>, then the date (0) and the name (3). This
                    // matches the row layout of PrintFileNodeInfo.
                    Console.WriteLine(string.Format("{2,-3}{1,9}  {0,-18} {3}",
                                                    string.Format(c_datetime, item.LastWriteTime),
                                                    "<DIR>",
                                                    string.Format("{0}{1}", GetLocalStateIndicator(item.LocalState),
                                                                  item.LocalState != FileNodeLocalState.Cloud
                                                                      ? GetCloudHealthIndicator(item.CloudHealth)
                                                                      : string.Empty),
                                                    item.Name));
                                                    
                }

                foreach (var item in filesFound)
                {
                    PrintFileNodeInfo(item, targetPath);
                }
            }
            else if (nodeInfoBase is FileNodeInfo)
            {
                // The target is the file itself; its row is printed from the folder that holds it.
                PrintFileNodeInfo(nodeInfoBase as FileNodeInfo, Path.GetDirectoryName(targetPath));
            }

            Console.WriteLine();
        }

        // Prefers the file on local disk under resolvedPath. Otherwise it falls back to the node's
        // stored time and size. With no FileNode it shows a size of -1, which prints as "-1
        // bytes", and DateTime.MinValue.
        private static void PrintFileNodeInfo(FileNodeInfo item, string resolvedPath)
        {
            long fileSize;
            DateTime lastWriteTime;

            var fullPath = Path.Combine(resolvedPath, item.Name);

            // A file present locally shows its current disk size and time, which can differ from
            // what the node stores.
            if (File.Exists(fullPath))
            {
                var fileInfo = new FileInfo(fullPath);
                fileSize = fileInfo.Length;
                lastWriteTime = fileInfo.LastWriteTime;
            }
            else
            {
                if (item.FileNode != null)
                {
                    lastWriteTime = item.LastWriteTime;
                    fileSize = item.FileNode.FileSize;
                }
                else
                {
                    fileSize = -1;
                    lastWriteTime = DateTime.MinValue;
                }
            }

            Console.WriteLine(string.Format("{2,-3}{1,9}  {0,-18} {3}",
                                     string.Format(c_datetime, lastWriteTime),
                                     FileSizeToString(fileSize),
                                     string.Format("{0}{1}", GetLocalStateIndicator(item.LocalState), item.LocalState != FileNodeLocalState.Cloud ? GetCloudHealthIndicator(item.CloudHealth) : string.Empty),
                                     item.Name));
        }


        // Picks the unit by threshold. 500 gives "500 bytes", 1536 gives "1.5 KB", and 5,242,880
        // gives "5.0 MB". Anything under 1024, negatives included, prints as bytes.
        private static string FileSizeToString(long fileSize)
        {
            if (fileSize < 1024)
            {
                return string.Format("{0} bytes", fileSize);
            }

            if (fileSize < c_mb)
            {
                // The shared static format info is set to one decimal place just before each use.
                _nfi.NumberDecimalDigits = 1;
                return string.Format("{0} KB", (fileSize/1024d).ToString("N", _nfi));
            }

            if (fileSize < c_gb)
            {
                _nfi.NumberDecimalDigits = 1;
                return string.Format("{0} MB", (fileSize/c_mb).ToString("N", _nfi));
            }

            _nfi.NumberDecimalDigits = 1;
            return string.Format("{0} GB", (fileSize / c_gb).ToString("N", _nfi));
        }

        // Cloud and Added share "+", so the column cannot tell them apart.
        private static string GetLocalStateIndicator(FileNodeLocalState state)
        {
            // Any value not listed gives an empty mark, and the row's three-character padding
            // keeps the columns aligned.
            switch (state)
            {
                case FileNodeLocalState.Cloud:
                    return "+";
                case FileNodeLocalState.Unmodified:
                    return " ";
                case FileNodeLocalState.Deleted:
                    return "X";
                case FileNodeLocalState.Added:
                    return "+";
                case FileNodeLocalState.Modified:
                    return "@";
                default:
                    return string.Empty;
            }
        }

        private static string GetCloudHealthIndicator(FileNodeCloudHealth health)
        {
            // Only Available and SyncRequired have marks; any other health gives none.
            switch (health)
            {
                case FileNodeCloudHealth.Available:
                    return "^";
                case FileNodeCloudHealth.SyncRequired:
                    return "*";
                default:
                    return string.Empty;
            }
        }
    }
}
