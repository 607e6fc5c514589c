/*
 * Groups the directory, file and path operations of one storage backend.
 */
namespace garretec.cloud.io
{
    public interface IFileSystem
    {
        IDirectory Directory { get; }
        IFile File { get; }
        IPath Path { get; }
    }
}
