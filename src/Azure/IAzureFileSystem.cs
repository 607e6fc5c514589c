/*
 * Azure file system that also takes Azure credentials and optional configuration.
 */
namespace garretec.cloud.io.Azure
{
    public interface IAzureFileSystem : IFileSystem
    {
        void Credentials(AzureCredential credential, AzureConfiguration configuration = null);
    }
}
