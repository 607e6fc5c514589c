/*
 * Directory operations common to each backend, using System.IO's SearchOption and FileAttributes.
 * Besides create, delete, existence and listing of folders and files, it offers download of a
 * directory, an FsDirectoryInfo lookup, and the region and bucket names reachable from a path.
 */
using System.Collections.Generic;
using System.IO;

namespace garretec.cloud.io
{
    public interface IDirectory
    {
        void Download(string sourcePath, string destPath);
        void CreateDirectory(string path);
        void Delete(string path);
        void Delete(string path, bool recursive);
        bool Exists(string path);
        string[] GetDirectories(string path);
        string[] GetDirectories(string path, string searchPattern);
        string[] GetDirectories(string path, string searchPattern, SearchOption searchOption);
        string[] GetFiles(string path);
        string[] GetFiles(string path, string searchPattern);
        string[] GetFiles(string path, string searchPattern, SearchOption searchOption);
        FileAttributes GetAttributes(string path);
        void SetAttributes(string path, FileAttributes fileAttributes);
        FsDirectoryInfo GetInfo(string path);
        string GetRegion(string path);
        List<string> GetBuckets(string path);
    }
}
