using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace garretec.cloud.io.Win
{
    public class WinDirectory : IWinDirectory
    {
        public virtual void Download(string sourcePath, string destPath)
        {
            foreach (var dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(sourcePath, destPath));

            foreach (var filePath in Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories))
            {
                var destFile = filePath.Replace(sourcePath, destPath);
                var destDir = Directory.GetParent(destFile).FullName;
                if (!Directory.Exists(destDir))
                    Directory.CreateDirectory(destDir);

                File.Copy(filePath, destFile, true);
            }
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public void Delete(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path);
            }
            catch
            {
            }
        }

        public void Delete(string path, bool recursive)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, recursive);
            }
            catch
            {
            }
        }

        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        public string[] GetDirectories(string path)
        {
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

        public FsDirectoryInfo GetInfo(string path)
        {
            var dirInfo = new DirectoryInfo(path);
            return new FsDirectoryInfo
            {
                CreationTimeUtc = dirInfo.CreationTimeUtc,
                FullName = dirInfo.FullName
            };
        }

        public string GetRegion(string bucketName) => string.Empty;

        public List<string> GetBuckets(string initialPath) => new();
    }
}
