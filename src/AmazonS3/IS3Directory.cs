/*
 * S3 directory operations that also take S3 credentials and optional configuration.
 */
namespace garretec.cloud.io.AmazonS3
{
    public interface IS3Directory : IDirectory
    {
        void Credentials(S3Credential credential, S3Configuration configuration = null);
    }
}
