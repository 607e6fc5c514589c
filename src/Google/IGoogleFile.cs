/*
 * Google file operations that also take Google credentials and optional configuration.
 */
namespace garretec.cloud.io.Google
{
    public interface IGoogleFile : IFile
    {
        void Credentials(GoogleCredential credential, GoogleConfiguration configuration = null);
    }
}
