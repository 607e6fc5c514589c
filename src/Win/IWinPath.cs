/*
 * Marks Windows path implementations; declares no members beyond IPath.
 */
namespace garretec.cloud.io.Win
{
    public interface IWinPath : IPath
    {
    }
}
