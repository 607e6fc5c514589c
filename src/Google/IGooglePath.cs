/*
 * Marks Google path implementations; declares no members beyond IPath.
 */
namespace garretec.cloud.io.Google
{
    public interface IGooglePath : IPath
    {
    }
}
