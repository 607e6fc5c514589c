/*
 * Marks cloud directory implementations; declares no members beyond IDirectory.
 */
namespace garretec.cloud.io.Cloud
{
    public interface ICloudDirectory : IDirectory
    {
    }
}
