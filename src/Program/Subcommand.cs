/*
 * Actions the command-line program can select: copying, transfers, existence, deletion, info, byte
 * and text reads and writes, creation, and listing files, folders, regions and buckets.
 */
namespace garretec.cloud.io.Program
{
    internal enum Subcommand
    {
        Copy,
        Download,
        Upload,
        Exists,
        Delete,
        GetInfo,
        ReadBytes,
        ReadText,
        WriteBytes,
        WriteText,
        Create,
        GetFiles,
        GetFolders,
        GetRegion,
        GetBuckets
    }
}
