/*
 * Path operations extended with tests for whether a path names cloud storage, S3, Azure or Google.
 */
namespace garretec.cloud.io.Cloud
{
    public interface ICloudPath : IPath
    {
        bool IsCloud(string path);
        bool IsS3(string path);
        bool IsAzure(string path);
        bool IsGoogle(string path);
    }
}
