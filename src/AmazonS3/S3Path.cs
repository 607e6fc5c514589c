/*
 * Splits S3-style paths into identifier, bucket and key with S3Util.ParseKey, then applies
 * System.IO.Path operations to the key alone. When a path parses with neither identifier nor
 * bucket, the plain Path calls handle it instead.
 */
using System.IO;

namespace garretec.cloud.io.AmazonS3
{
    /// <summary>
    /// Exposes path methods for S3 keys.
    /// </summary>
    public class S3Path : IS3Path
    {
        public string GetDirectoryName(string path)
        {
            S3Util.ParseKey(path, out var identifier, out var bucket, out var key);

            // With no identifier and no bucket, the input is handled as an ordinary local path.
            if (string.IsNullOrEmpty(identifier) && string.IsNullOrEmpty(bucket))
                return Path.GetDirectoryName(path);

            return S3Util.ToSameAsInitialPath(Path.GetDirectoryName(key), path);
        }

        public string GetFileName(string path)
        {
            S3Util.ParseKey(path, out var identifier, out var bucket, out var key);

            if (string.IsNullOrEmpty(identifier) && string.IsNullOrEmpty(bucket))
                return Path.GetFileName(path);

            return Path.GetFileName(key);
        }

        public string Combine(string path1, string path2)
        {
            S3Util.ParseKey(path1, out var identifier1, out var bucket, out var key1);
            // Only the key of the second path is used, so any bucket it names is dropped and the
            // result keeps the first path's prefix.
            S3Util.ParseKey(path2, out _, out _, out var key2);

            if (string.IsNullOrEmpty(identifier1) && string.IsNullOrEmpty(bucket))
                return Path.Combine(path1, path2);

            return S3Util.ToSameAsInitialPath(Path.Combine(key1, key2), path1);
        }

        public FileSystemCategory Category(string path)
        {
            return FileSystemCategory.Cloud;
        }

        public void Parse(string path, out string cloud, out string bucket, out string key)
        {
            cloud = S3Util.S3IdentifierNoColon;
            S3Util.ParseKey(path, out _, out bucket, out key);
        }
    }
}
