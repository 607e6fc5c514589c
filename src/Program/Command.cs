/*
 * Top-level actions the command-line program can select: help, version, file or directory.
 */
namespace garretec.cloud.io.Program
{
    internal enum Command
    {
        Help,
        Version,
        File,
        Directory
    }
}
