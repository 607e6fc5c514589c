/*
 * S3 file operations that also take S3 credentials and optional configuration.
 */
namespace garretec.cloud.io.AmazonS3
{
    public interface IS3File : IFile
    {
        void Credentials(S3Credential credential, S3Configuration configuration = null);
    }
}
