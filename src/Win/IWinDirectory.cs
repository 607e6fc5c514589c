/*
 * Marks Windows directory implementations; declares no members beyond IDirectory.
 */
namespace garretec.cloud.io.Win
{
    public interface IWinDirectory : IDirectory
    {
    }
}
