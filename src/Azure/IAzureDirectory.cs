/*
 * Azure directory operations that also take Azure credentials and optional configuration.
 */
namespace garretec.cloud.io.Azure
{
    public interface IAzureDirectory : IDirectory
    {
        void Credentials(AzureCredential credential, AzureConfiguration configuration = null);
    }
}
