/*
 * Builds ready-to-use file system objects by wiring a directory handler, a file handler and a path
 * handler for each store. The cloud handlers receive the credential, configuration and optional
 * log passed in, while the local Windows handler needs none. Cloud wires all four stores and hands
 * them to CloudFileSystem; the other methods each build one store alone. Every call creates fresh
 * instances, so nothing is shared between the returned objects.
 */
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Cloud;
using garretec.cloud.io.Google;
using garretec.cloud.io.Win;


namespace garretec.cloud.io
{
    public static class FileSystemFactory
    {
        /// <summary>
        /// Needs the credential and configuration for all three clouds at once, since each cloud's
        /// directory and file handler is built here. When log is null, null is passed to all six
        /// cloud handlers.
        /// </summary>
        public static ICloudFileSystem Cloud(
            S3Credential s3Credential,
            S3Configuration s3Configuration,
            AzureCredential azureCredential,
            AzureConfiguration azureConfiguration,
            GoogleCredential googleCredential,
            GoogleConfiguration googleConfiguration,
            ILog log = null)
        {
            var s3Dir = new S3Directory(s3Credential, s3Configuration, log);
            var s3file = new S3File(s3Credential, s3Configuration, log);
            var s3path = new S3Path();
            var s3fs = new S3FileSystem(s3Dir, s3file, s3path);

            var azureDir = new AzureDirectory(azureCredential, azureConfiguration, log);
            var azureFile = new AzureFile(azureCredential, azureConfiguration, log);
            var azurePath = new AzurePath();
            var azurefs = new AzureFileSystem(azureDir, azureFile, azurePath);

            var googleDir = new GoogleDirectory(googleCredential, googleConfiguration, log);
            var googleFile = new GoogleFile(googleCredential, googleConfiguration, log);
            var googlePath = new GooglePath();
            var googlefs = new GoogleFileSystem(googleDir, googleFile, googlePath);

            var winDir = new WinDirectory();
            var winFile = new WinFile();
            var winPath = new WinPath();
            var winfs = new WinFileSystem(winDir, winFile, winPath);

            // The arguments are positional in the order S3, Azure, Google, Windows, so this order
            // must match CloudFileSystem's constructor.
            return new CloudFileSystem(s3fs, azurefs, googlefs, winfs);
        }

        /// <summary>
        /// Uses the same wiring as the S3 part of Cloud, without building the other stores.
        /// </summary>
        public static IS3FileSystem S3(
            S3Credential s3Credential,
            S3Configuration s3Configuration,
            ILog log = null)
        {
            var directory = new S3Directory(s3Credential, s3Configuration, log);
            var file = new S3File(s3Credential, s3Configuration, log);
            var path = new S3Path();
            return new S3FileSystem(directory, file, path);
        }

        public static IAzureFileSystem Azure(
            AzureCredential azureCredential,
            AzureConfiguration azureConfiguration,
            ILog log = null)
        {
            var directory = new AzureDirectory(azureCredential, azureConfiguration, log);
            var file = new AzureFile(azureCredential, azureConfiguration, log);
            var path = new AzurePath();
            return new AzureFileSystem(directory, file, path);
        }

        public static IGoogleFileSystem Google(
            GoogleCredential googleCredential,
            GoogleConfiguration googleConfiguration,
            ILog log = null)
        {
            var directory = new GoogleDirectory(googleCredential, googleConfiguration, log);
            var file = new GoogleFile(googleCredential, googleConfiguration, log);
            var path = new GooglePath();
            return new GoogleFileSystem(directory, file, path);
        }

        /// <summary>
        /// The local store takes no credential, configuration or log.
        /// </summary>
        public static IWinFileSystem Win()
        {
            var directory = new WinDirectory();
            var file = new WinFile();
            var path = new WinPath();
            return new WinFileSystem(directory, file, path);
        }
    }
}
