using System;
using System.IO;
using Nordelin.Core.Config;
using Nordelin.Core.Config.Models;
using Nordelin.Core.Util;

namespace Nordelin.Core.Runtime
{
    /// <summary>
    /// A volume is a folder whose hidden cache folder holds the volume's helium file.
    /// </summary>
    public static class VolumeUtil
    {
        /// <summary>
        /// On Linux only a leading dot hides a folder, and FindFiles skips hidden folders.
        /// </summary>
        public const string VolumeCacheFolderName = ".nordelin";
        public const string VolumeCacheFileName = "volume.helium";

        /// <summary>
        /// Searches upward from folder; null when folder is not inside a volume.
        /// </summary>
        public static string FindVolumeRootPath(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return null;
            var dir = new DirectoryInfo(Path.GetFullPath(folder));
            while (dir != null)
            {
                if (File.Exists(GetVolumeCacheHeliumFile(dir.FullName))) return dir.FullName.TrimEnd(Path.DirectorySeparatorChar);
                dir = dir.Parent;
            }
            return null;
        }

        public static string GetVolumeCacheHeliumFile(string volumeRootPath)
        {
            return Path.Combine(Path.Combine(volumeRootPath, VolumeCacheFolderName), VolumeCacheFileName);
        }

        public static string GetFileSystemRootPath(string heliumFile)
        {
            return Path.GetDirectoryName(Path.GetDirectoryName(heliumFile));
        }

        public static VolumeConfig CreateVolumeCacheFolder(string volumeRootPath, string volumeName)
        {
            return CreateVolumeCacheFolder(volumeRootPath, volumeName, Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Throws ArgumentException when the folder does not exist or the cache folder cannot be
        /// created.
        /// </summary>
        public static VolumeConfig CreateVolumeCacheFolder(string volumeRootPath, string volumeName, string volumeId)
        {
            if (string.IsNullOrEmpty(volumeRootPath) || !Directory.Exists(volumeRootPath))
                throw new ArgumentException("folder does not exist: " + volumeRootPath, "volumeRootPath");
            var heliumFile = GetVolumeCacheHeliumFile(Path.GetFullPath(volumeRootPath));
            if (!FileUtil.SafeCreateHiddenDirectory(Path.GetDirectoryName(heliumFile)))
                throw new ArgumentException("unable to create the volume cache folder in " + volumeRootPath, "volumeRootPath");
            return NordelinRuntime.CreateVolume(heliumFile, volumeName, volumeId);
        }

        public static string DescribeVolumeConfig(VolumeConfig volumeConfig)
        {
            return string.Format("{0,-14}{1}{4}{2,-14}{3}{4}{5,-14}{6}", "Volume Name: ", volumeConfig.VolumeName,
                "Volume Id: ", volumeConfig.VolumeId, Environment.NewLine,
                "Volume Path: ", GetFileSystemRootPath(volumeConfig.HeliumFilePath));
        }

        /// <summary>
        /// The path below the volume root, such as "docs/a.txt"; the root itself gives the
        /// separator, and a path outside the volume is returned as is.
        /// </summary>
        public static string GetRelativeVolumePath(string volumeRootPath, string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(volumeRootPath)) return path;
            var relativePath = path.Substring(volumeRootPath.Length).TrimStart(Path.DirectorySeparatorChar);
            return relativePath.Length == 0 ? Path.DirectorySeparatorChar.ToString() : relativePath;
        }
    }
}
