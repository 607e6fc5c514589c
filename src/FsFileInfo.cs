/*
 * Carries a file's full path, UTC creation time and byte length.
 */
using System;


namespace garretec.cloud.io
{
    public class FsFileInfo
    {
        public DateTime CreationTimeUtc { get; set; }

        public string FullName { get; set; }

        public long Length { get; set; }
    }
}
