/*
 * Marks Windows file system implementations; declares no members beyond IFileSystem.
 */
namespace garretec.cloud.io.Win
{
    public interface IWinFileSystem : IFileSystem
    {
    }
}
