/*
 * Marks S3 path implementations; declares no members beyond IPath.
 */
namespace garretec.cloud.io.AmazonS3
{
    public interface IS3Path : IPath
    {
    }
}
