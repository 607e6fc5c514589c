/*
 * Gives cloud-wide directory, file and path access together with one separate file system for each
 * of S3, Azure, Google and Win.
 */
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Google;
using garretec.cloud.io.Win;

namespace garretec.cloud.io.Cloud
{
    public interface ICloudFileSystem
    {
        ICloudDirectory Directory { get; }
        ICloudFile File { get; }
        ICloudPath Path { get; }

        IS3FileSystem S3FileSystem { get; }
        IAzureFileSystem AzureFileSystem { get; }
        IGoogleFileSystem GoogleFileSystem { get; }
        IWinFileSystem WinFileSystem { get; }
    }
}
