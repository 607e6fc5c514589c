/*
 * File operations common to each backend, using System.IO's FileAttributes and System.Text's
 * Encoding. It covers copy, download and upload with an overwrite flag, read and write streams,
 * existence, deletion, attributes, an FsFileInfo lookup, and whole-file byte and text reads and
 * writes.
 */
using System.IO;
using System.Text;

namespace garretec.cloud.io
{
    public interface IFile
    {
        void Copy(string sourceFileName, string destFileName, bool overwrite);
        void Download(string sourceFileName, string destFileName, bool overwrite);
        void Upload(string sourceFileName, string destFileName, bool overwrite);
        Stream CreateWriteFileStream(string path);
        Stream OpenReadFileStream(string path);
        bool Exists(string path);
        void Delete(string path);
        FileAttributes GetAttributes(string fileName);
        void SetAttributes(string fileName, FileAttributes fileAttributes);
        FsFileInfo GetInfo(string fileName);
        byte[] ReadAllBytes(string path);
        string ReadAllText(string path);
        string ReadAllText(string path, Encoding encoding);
        void WriteAllBytes(string path, byte[] bytes);
        void WriteAllText(string path, string contents);
        void WriteAllText(string path, string contents, Encoding encoding);
    }
}
