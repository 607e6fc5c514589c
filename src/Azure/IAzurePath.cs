/*
 * Marks Azure path implementations; declares no members beyond IPath.
 */
namespace garretec.cloud.io.Azure
{
    public interface IAzurePath : IPath
    {
    }
}
