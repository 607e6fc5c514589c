/*
 * Google directory operations that also take Google credentials and optional configuration.
 */
namespace garretec.cloud.io.Google
{
    public interface IGoogleDirectory : IDirectory
    {
        void Credentials(GoogleCredential credential, GoogleConfiguration configuration = null);
    }
}
