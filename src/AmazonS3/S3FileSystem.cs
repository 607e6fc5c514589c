/*
 * Bundles the S3 directory, file and path objects passed to the constructor, and forwards
 * credential changes to the directory and file objects.
 */
namespace garretec.cloud.io.AmazonS3
{
    /// <summary>
    /// Exposes the S3 directory, file and path implementations.
    /// </summary>
    public class S3FileSystem : IS3FileSystem
    {
        private readonly IS3Directory _fileSystemDirectory;
        private readonly IS3File _fileSystemFile;
        private readonly IS3Path _fileSystemPath;

        public S3FileSystem(IS3Directory fileSystemDirectory, IS3File fileSystemFile, IS3Path fileSystemPath)
        {
            _fileSystemDirectory = fileSystemDirectory;
            _fileSystemFile = fileSystemFile;
            _fileSystemPath = fileSystemPath;
        }

        /// <summary>
        /// (New) Credentials used to access S3.
        /// </summary>
        public void Credentials(S3Credential credential, S3Configuration configuration = null)
        {
            // The path object takes no credentials. A null configuration is passed through, and
            // S3File treats null as keeping its current configuration.
            _fileSystemDirectory.Credentials(credential, configuration);
            _fileSystemFile.Credentials(credential, configuration);
        }

        public IDirectory Directory => _fileSystemDirectory;

        public IFile File => _fileSystemFile;

        public IPath Path => _fileSystemPath;
    }
}
