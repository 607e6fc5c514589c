/*
 * Implements the directory operations on the local disk by passing them to System.IO, shaped so
 * that a listing of a missing folder comes back as an empty array and results are sorted. Deleting
 * a missing folder does nothing, and a non-recursive delete of a folder that has entries leaves it
 * in place. Download copies a whole folder tree, and the bucket and region queries return empty
 * results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using garretec.cloud.io.Framework;


namespace garretec.cloud.io.Win
{
    public class WinDirectory : IWinDirectory
    {
        /// <summary>
        /// Creates every subfolder first so that empty ones are copied too, then copies every file.
        /// Each destination path comes from calling ReplaceFirstOccurrence(sourcePath, destPath) on
        /// the source path.
        /// </summary>
        public virtual void Download(string sourcePath, string destPath)
        {
            foreach (var dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.ReplaceFirstOccurrence(sourcePath, destPath));

            foreach (var filePath in Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories))
            {
                var destFile = filePath.ReplaceFirstOccurrence(sourcePath, destPath);
                var destDir = Directory.GetParent(destFile).FullName;
                if (!Directory.Exists(destDir))
                    Directory.CreateDirectory(destDir);

                // Passing true overwrites any file already present at the destination.
                File.Copy(filePath, destFile, true);
            }
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Without the recursive flag, Directory.Delete throws IOException on a folder with
        /// entries. The filter swallows only that case, so other IO failures still reach the
        /// caller.
        /// </summary>
        public void Delete(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path);
            }
            catch (IOException) when (Directory.EnumerateFileSystemEntries(path).Any())
            {
                // a folder that is not empty stays without /Recursive, as it does on the clouds
            }
        }

        /// <summary>
        /// With recursive set the filter never matches, so any IOException during a recursive
        /// delete reaches the caller.
        /// </summary>
        public void Delete(string path, bool recursive)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, recursive);
            }
            catch (IOException) when (!recursive && Directory.EnumerateFileSystemEntries(path).Any())
            {
                // a folder that is not empty stays without /Recursive, as it does on the clouds
            }
        }

        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        public string[] GetDirectories(string path)
        {
            // The results are sorted with the default string comparer, so the order does not
            // depend on the disk enumeration, and a missing folder gives an empty array instead of
            // an exception.
            return Directory.Exists(path)
                ? Directory.GetDirectories(path).OrderBy(x => x).ToArray()
                : new string[0];
        }

        public string[] GetDirectories(string path, string searchPattern)
        {
            return Directory.Exists(path)
                ? Directory.GetDirectories(path, searchPattern).OrderBy(x => x).ToArray()
                : new string[0];
        }

        public string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.Exists(path)
                ? Directory.GetDirectories(path, searchPattern, searchOption).OrderBy(x => x).ToArray()
                : new string[0];
        }

        public string[] GetFiles(string path)
        {
            return Directory.Exists(path)
                ? Directory.GetFiles(path).OrderBy(x => x).ToArray()
                : new string[0];
        }

        public string[] GetFiles(string path, string searchPattern)
        {
            return Directory.Exists(path)
                ? Directory.GetFiles(path, searchPattern).OrderBy(x => x).ToArray()
                : new string[0];
        }

        public string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.Exists(path)
                ? Directory.GetFiles(path, searchPattern, searchOption).OrderBy(x => x).ToArray()
                : new string[0];
        }

        public FileAttributes GetAttributes(string path)
        {
            var directoryInfo = new DirectoryInfo(path);
            return directoryInfo.Attributes;
        }

        public void SetAttributes(string path, FileAttributes fileAttributes)
        {
            var directoryInfo = new DirectoryInfo(path);
            directoryInfo.Attributes = fileAttributes;
        }

        /// <summary>
        /// FullName is the absolute form of path, resolved against the current directory when path
        /// is relative.
        /// </summary>
        public FsDirectoryInfo GetInfo(string path)
        {
            var dirInfo = new DirectoryInfo(path);
            return new FsDirectoryInfo
            {
                CreationTimeUtc = dirInfo.CreationTimeUtc,
                FullName = dirInfo.FullName
            };
        }

        /// <summary>
        /// A local folder has no region or buckets, so these return an empty string and an empty
        /// list rather than null.
        /// </summary>
        public string GetRegion(string bucketName) => string.Empty;

        public List<string> GetBuckets(string initialPath) => new();
    }
}
