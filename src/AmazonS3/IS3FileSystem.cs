/*
 * S3 file system that also takes S3 credentials and optional configuration.
 */
namespace garretec.cloud.io.AmazonS3
{
    public interface IS3FileSystem : IFileSystem
    {
        void Credentials(S3Credential credential, S3Configuration configuration = null);
    }
}
