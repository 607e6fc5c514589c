/*
 * Azure file operations that also take Azure credentials and optional configuration.
 */
namespace garretec.cloud.io.Azure
{
    public interface IAzureFile : IFile
    {
        void Credentials(AzureCredential credential, AzureConfiguration configuration = null);
    }
}
