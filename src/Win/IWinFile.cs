/*
 * Marks Windows file implementations; declares no members beyond IFile.
 */
namespace garretec.cloud.io.Win
{
    public interface IWinFile : IFile
    {
    }
}
