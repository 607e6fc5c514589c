/*
 * Bundles one local directory, file and path handler received from the caller, and exposes them
 * through the general interfaces so that callers can treat the local disk like any other store.
 */
namespace garretec.cloud.io.Win
{
    public class WinFileSystem : IWinFileSystem
    {
        private readonly IWinDirectory _fileSystemDirectory;
        private readonly IWinFile _fileSystemFile;
        private readonly IWinPath _fileSystemPath;


        public WinFileSystem(IWinDirectory fileSystemDirectory, IWinFile fileSystemFile, IWinPath fileSystemPath)
        {
            _fileSystemDirectory = fileSystemDirectory;
            _fileSystemFile = fileSystemFile;
            _fileSystemPath = fileSystemPath;
        }

        public IDirectory Directory => _fileSystemDirectory;

        public IFile File => _fileSystemFile;

        public IPath Path => _fileSystemPath;
    }
}
