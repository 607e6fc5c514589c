/*
 * Marks cloud file implementations; declares no members beyond IFile.
 */
namespace garretec.cloud.io.Cloud
{
    public interface ICloudFile : IFile
    {
    }
}
