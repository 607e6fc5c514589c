/*
 * Implements the file operations on the local disk by passing them to System.IO. Copy, Download
 * and Upload all end in the same local copy, because the source and the destination are both on
 * disk. The copy and write methods create the destination's parent folder first, so writing into a
 * new folder works.
 */
using System.IO;
using System.Text;


namespace garretec.cloud.io.Win
{
    public class WinFile : IWinFile
    {
        /// <summary>
        /// File.Copy does not create folders, so the parent is made first; with overwrite false, an
        /// existing destination makes File.Copy throw IOException.
        /// </summary>
        public void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            var destDir = Directory.GetParent(destFileName).FullName;
            if (!Directory.Exists(destDir))
                Directory.CreateDirectory(destDir);
            File.Copy(sourceFileName, destFileName, overwrite);
        }

        public void Download(string sourceFileName, string destFileName, bool overwrite)
        {
            Copy(sourceFileName, destFileName, overwrite);
        }

        /// <summary>
        /// This method is virtual, so a subclass can change how uploads behave; by default it
        /// performs the same copy.
        /// </summary>
        public virtual void Upload(string sourceFileName, string destFileName, bool overwrite)
        {
            Copy(sourceFileName, destFileName, overwrite);
        }

        /// <summary>
        /// FileMode.Create truncates an existing file or makes a new one, but unlike the Write
        /// methods it does not create a missing parent folder. The caller owns the returned stream
        /// and must dispose it.
        /// </summary>
        public Stream CreateWriteFileStream(string path)
        {
            return new FileStream(
                path,
                FileMode.Create,
                FileAccess.Write);
        }

        /// <summary>
        /// FileMode.Open throws FileNotFoundException when the file is missing.
        /// </summary>
        public Stream OpenReadFileStream(string path)
        {
            return new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read);
        }

        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// A missing file is a no-op rather than an error.
        /// </summary>
        public void Delete(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }

        public FileAttributes GetAttributes(string fileName)
        {
            var fileInfo = new FileInfo(fileName);
            return fileInfo.Attributes;
        }

        public void SetAttributes(string fileName, FileAttributes fileAttributes)
        {
            var fileInfo = new FileInfo(fileName);
            fileInfo.Attributes = fileAttributes;
        }

        /// <summary>
        /// FileInfo.Length throws FileNotFoundException for a missing file, so this method needs an
        /// existing file.
        /// </summary>
        public FsFileInfo GetInfo(string fileName)
        {
            var fileInfo = new FileInfo(fileName);
            return new FsFileInfo
            {
                CreationTimeUtc = fileInfo.CreationTimeUtc,
                FullName = fileInfo.FullName,
                Length = fileInfo.Length
            };
        }

        public byte[] ReadAllBytes(string path)
        {
            return File.ReadAllBytes(path);
        }

        public string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        public string ReadAllText(string path, Encoding encoding)
        {
            return File.ReadAllText(path, encoding);
        }

        public void WriteAllBytes(string path, byte[] bytes)
        {
            var destDir = Directory.GetParent(path).FullName;
            if (!Directory.Exists(destDir))
                Directory.CreateDirectory(destDir);

            File.WriteAllBytes(path, bytes);
        }

        public void WriteAllText(string path, string contents)
        {
            var destDir = Directory.GetParent(path).FullName;
            if (!Directory.Exists(destDir))
                Directory.CreateDirectory(destDir);

            File.WriteAllText(path, contents);
        }

        public void WriteAllText(string path, string contents, Encoding encoding)
        {
            var destDir = Directory.GetParent(path).FullName;
            if (!Directory.Exists(destDir))
                Directory.CreateDirectory(destDir);

            File.WriteAllText(path, contents, encoding);
        }
    }
}
