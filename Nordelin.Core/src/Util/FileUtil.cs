/*
 * Static helpers for files and directories. Most of them wrap the work in a catch-all and return a
 * bool, so callers branch on false instead of handling exceptions. Deleting something that is
 * absent counts as success, while renaming a missing source returns false.
 */
using System;
using System.IO;

namespace Nordelin.Core.Util
{
    public static class FileUtil
    {
        public static bool SafeCreateHiddenDirectory(string path)
        {
            if (!SafeDirectoryCreate(path)) return false;
            var info = new DirectoryInfo(path);
            // Assigning replaces every other attribute with Hidden alone, rather than adding
            // Hidden to them.
            info.Attributes = FileAttributes.Hidden;
            return true;
        }

        public static string CreateUniqueID()
        {
            // Removing the dashes leaves 32 hexadecimal characters.
            return Guid.NewGuid().ToString().Replace("-", "");
        }

        /// <summary>
        /// FileInfo.Length throws FileNotFoundException for a missing file.
        /// </summary>
        public static long GetFilesize(string filename)
        {
            return new FileInfo(filename).Length;
        }

        public static bool CreateEmptyFile(string filename)
        {
            try
            {
                // File.Create truncates an existing file to zero length.
                using (FileStream fileStream = File.Create(filename))
                {
                    // do nothing, just dispose
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool CreateEmptyFile(string filename, long fileSize)
        {
            if (!CreateEmptyFile(filename)) return false;
            // This call sits outside any try, so a missing file or a negative size still throws to
            // the caller.
            SetEndOfFile(filename, fileSize);
            return true;
        }


        public static void SetEndOfFile(string filePath, long length)
        {
            if (!File.Exists(filePath))
            {
                throw new ArgumentException(String.Format("File does not exist: {0}", filePath));
            }

            using (FileStream fileStream = new FileStream(filePath, FileMode.OpenOrCreate))
            {
                // A larger length extends the file and a smaller one truncates it.
                fileStream.SetLength(length);
            }
        }

        public static bool SafeFileDelete(string path)
        {
            try
            {
                // A path that does not exist still returns true.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static bool SafeFileRename(string srcPath, string destPath)
        {
            try
            {
                if (!File.Exists(srcPath))
                    return false;
                // The target directory is created first, so a move into a new folder works; a plain
                // file name has none.
                var destDir = Path.GetDirectoryName(destPath);
                if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);
                File.Move(srcPath, destPath);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static bool SafeDirectoryDelete(string dirPath)
        {
            return SafeDirectoryDelete(dirPath, true);
        }

        /// <summary>
        /// With recursive false, a directory that still has contents cannot be deleted, and the
        /// result is false.
        /// </summary>
        public static bool SafeDirectoryDelete(string dirPath, bool recursive)
        {
            try
            {
                if (Directory.Exists(dirPath))
                {
                    Directory.Delete(dirPath, recursive);
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static bool SafeDirectoryCreate(string dirPath)
        {
            // An existing directory returns true before any creation is tried.
            if ((Directory.Exists(dirPath)))
            {
                return true;
            }
            try
            {
                Directory.CreateDirectory(dirPath);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static bool SafeDirectoryRename(string srcPath, string destPath)
        {
            try
            {
                if (!Directory.Exists(srcPath))
                    return false;
                // Directory.Move throws, and so this returns false, when destPath already exists
                // or lies on another volume.
                Directory.Move(srcPath, destPath);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
