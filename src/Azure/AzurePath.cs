using System.IO;

namespace garretec.cloud.io.Azure
{
    /// <summary>
    /// Exposes path methods for Azure blob keys.
    /// </summary>
    public class AzurePath : IAzurePath
    {
        #region Public-Methods

        /// <inheritdoc />
        public string GetDirectoryName(string path)
        {
            AzureUtil.ParseKey(path, out var identifier, out var container, out var blob);
            
            if (string.IsNullOrEmpty(identifier) && 
                string.IsNullOrEmpty(container))
            {
                return Path.GetDirectoryName(path);
            }
            
            return AzureUtil.ToSameAsInitialPath(Path.GetDirectoryName(blob), path);
        }
        
        /// <inheritdoc />
        public string GetFileName(string path)
        {
            AzureUtil.ParseKey(path, out var identifier, out var container, out var blob);
            
            if (string.IsNullOrEmpty(identifier) &&
                string.IsNullOrEmpty(container))
            {
                return Path.GetFileName(path);
            }

            // The file name of a key is the last segment of its blob, so no prefix needs
            // rebuilding.
            return Path.GetFileName(blob);
        }

        /// <inheritdoc />
        public string Combine(string path1, string path2)
        {
            AzureUtil.ParseKey(path1, out var identifier1, out var container, out var blob1);
            AzureUtil.ParseKey(path2, out var identifier2, out var _, out var blob2);

            if (string.IsNullOrEmpty(identifier1) &&
                string.IsNullOrEmpty(container))
            {
                return Path.Combine(path1, path2);
            }
            
            return AzureUtil.ToSameAsInitialPath(Path.Combine(blob1, blob2), path1);
        }

        /// <inheritdoc />
        public FileSystemCategory Category(string path)
        {
            // Every path, local or not, is reported as Cloud.
            return FileSystemCategory.Cloud;
        }

        /// <inheritdoc />
        public void Parse(string path, out string cloud, out string bucket, out string key)
        {
            // The cloud part is always the fixed "AZ" name, not the identifier found in the path.
            cloud = AzureUtil.AzureIdentifierNoColon;
            AzureUtil.ParseKey(path, out _, out bucket, out key);
        }

        #endregion
    }
}
