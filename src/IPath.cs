/*
 * Path helpers for name extraction and combining, plus classifying a path and splitting it into
 * cloud, bucket and key.
 */
namespace garretec.cloud.io
{
    public interface IPath
    {
        string GetDirectoryName(string path);
        string GetFileName(string path);
        string Combine(string path1, string path2);

        FileSystemCategory Category(string path);
        void Parse(string path, out string cloud, out string bucket, out string key);
    }
}
