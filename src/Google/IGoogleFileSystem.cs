/*
 * Google file system that also takes Google credentials and optional configuration.
 */
namespace garretec.cloud.io.Google
{
    public interface IGoogleFileSystem : IFileSystem
    {
        void Credentials(GoogleCredential credential, GoogleConfiguration configuration = null);
    }
}
