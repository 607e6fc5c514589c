/*
 * Answers path questions for any supported store from one static entry point: a path is checked
 * against the S3, Azure and Google forms in that order, and the first match picks the handler that
 * does the work, with the local Windows handler taking everything else. One handler of each kind
 * is created once and shared by all calls.
 */
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Google;
using garretec.cloud.io.Win;


namespace garretec.cloud.io
{
    public static class CPath
    {
        private static readonly IAzurePath AzurePath;
        private static readonly IGooglePath GooglePath;
        private static readonly IS3Path S3Path;
        private static readonly IWinPath WinPath;


        static CPath()
        {
            S3Path = new S3Path();
            AzurePath = new AzurePath();
            GooglePath = new GooglePath();
            WinPath = new WinPath();
        }


        /// <summary>
        /// True when any of the three cloud checks matches; a path that no check recognises counts
        /// as local.
        /// </summary>
        public static bool IsCloud(string path)
        {
            return IsS3(path) || IsAzure(path) || IsGoogle(path);
        }

        public static bool IsS3(string path)
        {
            return S3Util.IsS3(path);
        }

        public static bool IsAzure(string path)
        {
            return AzureUtil.IsAzure(path);
        }

        public static bool IsGoogle(string path)
        {
            return GoogleUtil.IsGoogle(path);
        }


        public static string GetDirectoryName(string path)
        {
            return Route(path).GetDirectoryName(path);
        }

        public static string GetFileName(string path)
        {
            return Route(path).GetFileName(path);
        }

        /// <summary>
        /// Only path1 chooses the handler, so path2 is joined by the rules of path1's store.
        /// </summary>
        public static string Combine(string path1, string path2)
        {
            return Route(path1).Combine(path1, path2);
        }

        public static FileSystemCategory Category(string path)
        {
            return Route(path).Category(path);
        }

        public static void Parse(string path, out string cloud, out string bucket, out string key)
        {
            Route(path).Parse(path, out cloud, out bucket, out key);
        }


        /// <summary>
        /// The order matters when a path could pass more than one check: S3 wins over Azure, and
        /// Azure wins over Google.
        /// </summary>
        private static IPath Route(string path)
        {
            if (S3Util.IsS3(path))
                return S3Path;
            if (AzureUtil.IsAzure(path))
                return AzurePath;
            if (GoogleUtil.IsGoogle(path))
                return GooglePath;
            return WinPath;
        }
    }
}
