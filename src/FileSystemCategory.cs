/*
 * The two kinds of file system, Win or Cloud, that IPath.Category assigns to a path.
 */
namespace garretec.cloud.io
{
    public enum FileSystemCategory
    {
        Win, Cloud
    }
}
