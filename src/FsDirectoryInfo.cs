/*
 * Carries a folder's full path and UTC creation time.
 */
using System;


namespace garretec.cloud.io
{
    public class FsDirectoryInfo
    {
        public DateTime CreationTimeUtc { get; set; }

        public string FullName { get; set; }
    }
}
