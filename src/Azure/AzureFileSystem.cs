namespace garretec.cloud.io.Azure
{
    /// <summary>
    /// Exposes the Azure directory, file and path implementations.
    /// </summary>
    public class AzureFileSystem : IAzureFileSystem
    {
        #region Private-Members

        private readonly IAzureDirectory _fileSystemDirectory;
        private readonly IAzureFile _fileSystemFile;
        private readonly IAzurePath _fileSystemPath;
        
        #endregion

        #region Constructors-and-Factories

        /// <summary>
        /// FileSystem object for Azure implementation.
        /// </summary>
        public AzureFileSystem(IAzureDirectory fileSystemDirectory,  IAzureFile fileSystemFile, IAzurePath fileSystemPath)
        {
            // The three parts are stored as given, without null checks.
            _fileSystemDirectory = fileSystemDirectory;
            _fileSystemFile = fileSystemFile;
            _fileSystemPath = fileSystemPath;
        }

        /// <summary>
        /// (New) Credentials used to access Azure.
        /// </summary>
        public void Credentials(AzureCredential credential, AzureConfiguration configuration = null)
        {
            // Only directory and file hold credentials; the path part works on strings alone.
            _fileSystemDirectory.Credentials(credential, configuration);
            _fileSystemFile.Credentials(credential, configuration);
        }
        #endregion

        #region Public-Properties

        /// <inheritdoc />
        public IDirectory Directory => _fileSystemDirectory;
        
        /// <inheritdoc />
        public IFile File => _fileSystemFile;

        /// <inheritdoc />
        public IPath Path => _fileSystemPath;
        #endregion
    }
}
