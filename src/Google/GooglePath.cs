/*
 * Path helpers that treat a string with a Google identifier or bucket as a cloud key and anything
 * else as a local path, which System.IO.Path handles. Cloud results are rebuilt with
 * GoogleUtil.ToSameAsInitialPath, so they keep the identifier, bucket and slash style of the
 * input.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using garretec.cloud.io.Framework;
using Encoding = System.Text.Encoding;
using Path = System.IO.Path;

namespace garretec.cloud.io.Google
{
    public class GooglePath : IGooglePath
    {
        public string GetDirectoryName(string path)
        {
            // check if we are converting in, or out
            GoogleUtil.ParseKey(path, out var cloud, out var bucket, out var key);
            if (string.IsNullOrEmpty(cloud) && string.IsNullOrEmpty(bucket))
            {
                return Path.GetDirectoryName(path);
            }
            else
            {
                return GoogleUtil.ToSameAsInitialPath(Path.GetDirectoryName(key), path);
            }
        }

        public string GetFileName(string path)
        {
            GoogleUtil.ParseKey(path, out var cloud, out var bucket, out var key);
            if (string.IsNullOrEmpty(cloud) && string.IsNullOrEmpty(bucket))
            {
                return Path.GetFileName(path);
            }
            return Path.GetFileName(key);
        }

        public string Combine(string path1, string path2)
        {
            // for the use case where we are combining GO:// with c:\boo
            GoogleUtil.ParseKey(path1, out var cloud1, out var bucket1, out var key1);
            GoogleUtil.ParseKey(path2, out var _, out var _, out var key2);
            if (string.IsNullOrEmpty(cloud1) && string.IsNullOrEmpty(bucket1))
            {
                return Path.Combine(path1, path2);
            }
            else
            {
                return GoogleUtil.ToSameAsInitialPath(Path.Combine(key1, key2), path1);
            }
        }

        public FileSystemCategory Category(string path)
        {
            // Every path counts as cloud here, local ones included.
            return FileSystemCategory.Cloud;
        }

        public void Parse(string path, out string cloud, out string bucket, out string key)
        {
            // The cloud part is always "GS", whatever identifier the path uses.
            cloud = GoogleUtil.GoogleIdentifierNoColon2;
            GoogleUtil.ParseKey(path, out _, out bucket, out key);
        }
    }
}
