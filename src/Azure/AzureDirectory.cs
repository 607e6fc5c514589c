/*
 * Treats blob-name prefixes in an Azure storage container as folders. Each public operation logs
 * its call and its credentials, then splits the path into a container and a prefix through
 * ContainerAndPrefix, and finally lists, uploads or deletes the blobs under that prefix. Access
 * goes either through a blob client built from account name and key, or through container
 * references built from a SAS URI when SAS is in use. Initialize chooses between them and must run
 * before any operation, as the constructor and Credentials ensure. Listing results are turned back
 * into paths in the caller's form through AzureUtil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using garretec.cloud.io.Framework;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Auth;
using Microsoft.Azure.Storage.Blob;

namespace garretec.cloud.io.Azure
{
    /// <summary>
    /// Exposes methods for creating, enumerating, deleting and downloading Azure virtual folders.
    /// </summary>
    public class AzureDirectory : IAzureDirectory
    {
        #region Private-Members

        private readonly ILog _log;
        /// <summary>
        /// Null when credentials are missing or are null-object types, and never set here when SAS
        /// is configured; UsesSas and GetContainerReference depend on this.
        /// </summary>
        private CloudBlobClient _client;
        private AzureConfiguration _configuration;
        private AzureCredential _credential;
        /// <summary>
        /// Used whenever a path names no container.
        /// </summary>
        private string _defaultContainer;

        #endregion

        #region Constructors-and-Factories

        /// <summary>
        /// Directory object for Azure implementation.
        /// </summary>
        /// <param name="credential">Credential.</param>
        /// <param name="configuration">Configuration.</param>
        /// <param name="log">Log.</param>
        public AzureDirectory(AzureCredential credential, AzureConfiguration configuration, ILog log = null)
        {
            _credential = credential;
            _configuration = configuration;
            _log = log;
            Initialize(credential, configuration);
        }

        /// <summary>
        /// (New) Credentials used to access Azure.
        /// </summary>
        public void Credentials(AzureCredential credential, AzureConfiguration configuration = null)
        {
            // Passing no configuration keeps the current one.
            Initialize(credential, configuration != null ? configuration : _configuration);
        }
        #endregion

        #region Internal-Methods

        internal void Initialize(AzureCredential credential, AzureConfiguration configuration)
        {
            _credential = credential;
            _configuration = configuration;

            // Missing or null-object credentials leave the instance without a client, so later
            // container lookups yield null unless a SAS URI is present.
            if (credential is NullAzureCredential ||
                configuration is NullAzureConfiguration ||
                string.IsNullOrEmpty(credential?.AccountName)) {
                _client = null;
                return;
            }

            // With SAS enabled no client is built; containers are then created from the SAS URI in
            // GetContainerReference.
            if (!configuration.UseSas) {
                var creds = new StorageCredentials(credential.AccountName, credential.AccountKey);
                var account = new CloudStorageAccount(creds, configuration.EndpointSuffix, configuration.UseHttps);
                _client = account.CreateCloudBlobClient();
            }

            _defaultContainer = credential.DefaultContainer;
        }

        internal void LogCreds()
        {
            if (!_configuration.UseSas)
            {
                _log?.Debug("AccountName      : " + _credential.AccountName);
                _log?.Debug("AccountKey       : " + "xxxxx" + _credential.AccountKey.TakeLast(5));
                _log?.Debug("EndpointSuffix   : " + _configuration.EndpointSuffix);
                _log?.Debug("DefaultContainer : " + _credential.DefaultContainer);
            }
            else
            {
                _log?.Debug($"UseSas           : {_configuration.UseSas}");
                _log?.Debug("SasUri           : " + _credential.AzureSasUri.MaskSasUri());
            }
        }

        #endregion

        #region Private-Methods

        /// <summary>
        /// SAS is used when configured, or as a fallback when no key-based client exists but a SAS
        /// URI is set.
        /// </summary>
        private bool UsesSas => _configuration.UseSas || (_client == null && !string.IsNullOrEmpty(_credential.AzureSasUri));

        private CloudBlobContainer GetContainerReference(string containerName, string blobName = null)
        {
            CloudBlobContainer container;

            if (UsesSas)
            {
                // Each container gets its own URI, built from the account SAS URI plus the
                // container and blob names.
                container = new CloudBlobContainer(new Uri(AzureUtil.SasUri(_credential.AzureSasUri, containerName, blobName, _log)));
            }
            else
            {
                container = _client?.GetContainerReference(containerName);
            }

            return container;
        }

        private CloudBlobContainer ContainerAndPrefix(string path, out string prefix)
        {
            AzureUtil.ParseKey(path, out _, out var containerName, out var blobName);
            // A missing blob part becomes an empty prefix, which selects the whole container.
            prefix = AzureUtil.ToAzurePath(blobName) ?? "";
            containerName = string.IsNullOrEmpty(containerName) ? _defaultContainer : containerName;
            return GetContainerReference(containerName);
        }

        private static IEnumerable<CloudBlobDirectory> ListDirectories(CloudBlobContainer container, string prefix, SearchOption searchOption)
        {
            // A non-flat listing returns one level of virtual folders. Recursion then walks
            // depth-first and yields each folder before its subfolders, for example a/, a/x/, b/.
            foreach (var directory in container.ListBlobs(prefix).OfType<CloudBlobDirectory>())
            {
                yield return directory;

                if (searchOption == SearchOption.AllDirectories)
                    foreach (var subDirectory in ListDirectories(container, directory.Prefix, searchOption))
                        yield return subDirectory;
            }
        }

        private static IEnumerable<CloudBlockBlob> ListFiles(CloudBlobContainer container, string prefix, SearchOption searchOption)
        {
            // A flat listing reaches all nested blobs when AllDirectories is requested. Names
            // ending in '/' are folder entries rather than files, so they are left out.
            return container.ListBlobs(prefix, searchOption == SearchOption.AllDirectories)
                .OfType<CloudBlockBlob>()
                .Where(x => !x.Name.EndsWith("/"));
        }
        #endregion

        #region Public-Methods

        /// <inheritdoc />
        public virtual void Download(string sourcePath, string destPath)
        {
            AzureUtil.Log(_log, nameof(AzureDirectory) + "." + nameof(Download), true, sourcePath, destPath);
            LogCreds();

            var container = ContainerAndPrefix(sourcePath, out var prefix);

            if (!Directory.Exists(destPath))
                Directory.CreateDirectory(destPath);

            var root = Path.GetFullPath(destPath);
            // The trailing separator makes the containment check below exact; without it, a root
            // of C:\out would also match C:\out2\file.
            root = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;

            foreach (var blockBlob in ListFiles(container, prefix, SearchOption.AllDirectories))
            {
                // Stripping the source prefix keeps the folder layout relative to it: prefix docs/
                // and blob docs/a/b.txt give root\a\b.txt. Names that resolve outside the root are
                // skipped.
                var destFileName = Path.GetFullPath(Path.Combine(root, blockBlob.Name.Substring(prefix.Length)));
                if (!destFileName.StartsWith(root, StringComparison.Ordinal))
                    continue;

                var sourceFileName = AzureUtil.WinPathToAzurePath(AzureUtil.ToWinRelativePath(blockBlob), sourcePath);
                // Passing GetContainerReference lets the file download resolve containers the same
                // way, whether by key or by SAS.
                AzureFile.Download(sourceFileName, destFileName, true, _log, _defaultContainer, GetContainerReference);
            }
        }

        /// <inheritdoc />
        public virtual void CreateDirectory(string path)
        {
            AzureUtil.Log(_log, nameof(AzureDirectory) + "." + nameof(CreateDirectory), false, path);
            LogCreds();

            var container = ContainerAndPrefix(path, out var prefix);
            // A path naming only a container has nothing to create.
            if (string.IsNullOrEmpty(prefix)) return;

            var blockBlob = container.GetBlockBlobReference(prefix);
            // A zero-length blob at the prefix marks the folder, since blob storage has no real
            // directories.
            blockBlob.UploadFromByteArray(Array.Empty<byte>(), 0, 0, null, new BlobRequestOptions { StoreBlobContentMD5 = false });
        }

        /// <inheritdoc />
        public void Delete(string path)
        {
            Delete(path, false);
        }

        /// <inheritdoc />
        public virtual void Delete(string path, bool recursive)
        {
            AzureUtil.Log(_log, nameof(AzureDirectory) + "." + nameof(Delete), false, path, recursive);
            LogCreds();

            var container = ContainerAndPrefix(path, out var prefix);
            var blobs = container.ListBlobs(prefix, true).OfType<CloudBlockBlob>().ToList();

            // A non-recursive delete goes ahead only when the prefix holds nothing but a blob
            // named exactly the prefix. With prefix a/ and blobs a/ and a/x.txt, nothing is
            // deleted.
            if (!recursive && blobs.Any(x => x.Name != prefix))
                return;

            blobs.ForEach(x => x.Delete());
        }

        /// <inheritdoc />
        public virtual bool Exists(string path)
        {
            // Null never exists and the empty string counts as the root; both are answered without
            // a network call.
            if (path == null) return false;
            if (path == string.Empty) return true;

            AzureUtil.Log(_log, nameof(AzureDirectory) + "." + nameof(Exists), true, path);
            LogCreds();

            var container = ContainerAndPrefix(path, out var prefix);
            if (!container.Exists()) return false;

            // A folder exists when its container exists and, for a non-empty prefix, at least one
            // blob is listed under it.
            return string.IsNullOrEmpty(prefix) || container.ListBlobs(prefix, true).Any();
        }

        /// <inheritdoc />
        public string[] GetDirectories(string path)
        {
            return GetDirectories(path, "*", SearchOption.TopDirectoryOnly);
        }

        /// <inheritdoc />
        public string[] GetDirectories(string path, string searchPattern)
        {
            return GetDirectories(path, searchPattern, SearchOption.TopDirectoryOnly);
        }

        /// <inheritdoc />
        public virtual string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
        {
            AzureUtil.Log(_log, nameof(AzureDirectory) + "." + nameof(GetDirectories), true, path, searchPattern, searchOption);
            LogCreds();

            var container = ContainerAndPrefix(path, out var prefix);
            // Directory results are sorted here; file results in GetFiles keep their listing
            // order.
            var winPaths = ListDirectories(container, prefix, searchOption).Select(AzureUtil.ToWinRelativePath).OrderBy(x => x);

            // Wildcard matching runs on the relative Windows-style paths, which are then converted
            // back to the caller's path form.
            return AzureUtil.WildCardMatch(searchPattern, winPaths).Select(x => AzureUtil.WinPathToAzurePath(x, path)).ToArray();
        }

        /// <inheritdoc />
        public string[] GetFiles(string path)
        {
            return GetFiles(path, "*", SearchOption.TopDirectoryOnly);
        }

        /// <inheritdoc />
        public string[] GetFiles(string path, string searchPattern)
        {
            return GetFiles(path, searchPattern, SearchOption.TopDirectoryOnly);
        }

        /// <inheritdoc />
        public virtual string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            AzureUtil.Log(_log, nameof(AzureDirectory) + "." + nameof(GetFiles), true, path, searchPattern, searchOption);
            LogCreds();

            var container = ContainerAndPrefix(path, out var prefix);
            var winPaths = ListFiles(container, prefix, searchOption).Select(AzureUtil.ToWinRelativePath);

            return AzureUtil.WildCardMatch(searchPattern, winPaths).Select(x => AzureUtil.WinPathToAzurePath(x, path)).ToArray();
        }

        /// <inheritdoc />
        public FileAttributes GetAttributes(string path)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public void SetAttributes(string path, FileAttributes fileAttributes)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public virtual FsDirectoryInfo GetInfo(string path)
        {
            AzureUtil.Log(_log, nameof(AzureDirectory) + "." + nameof(GetInfo), true, path);
            LogCreds();

            var container = ContainerAndPrefix(path, out var prefix);

            // CreationTimeUtc ends up as the newest LastModified among all blobs under the prefix,
            // or DateTime.MinValue when there are none. A blob without LastModified counts as the
            // default value.
            var info = new FsDirectoryInfo { CreationTimeUtc = DateTime.MinValue };
            foreach (var blockBlob in container.ListBlobs(prefix, true).OfType<CloudBlockBlob>())
            {
                var lastModified = blockBlob.Properties.LastModified.GetValueOrDefault().UtcDateTime;
                if (lastModified > info.CreationTimeUtc)
                    info.CreationTimeUtc = lastModified;
            }

            info.FullName = AzureUtil.WinPathToAzurePath(AzureUtil.ToWinRelativePath(container.GetDirectoryReference(prefix)), path);
            return info;
        }

        /// <inheritdoc />
        public string GetRegion(string path)
        {
            AzureUtil.Log(_log, nameof(AzureDirectory) + "." + nameof(GetRegion), true, path);
            // No region is tracked for Azure, so after logging the result is always empty.
            return string.Empty;
        }

        /// <inheritdoc />
        public List<string> GetBuckets(string path)
        {
            AzureUtil.Log(_log, nameof(AzureDirectory) + "." + nameof(GetBuckets), true, path);
            LogCreds();

            var client = _client;
            if (UsesSas)
            {
                // The SAS URI is split at '?' into the service address and the token, which
                // together build a client for listing containers. Without a '?', split[1] does not
                // exist and indexing it throws.
                var split = _credential.AzureSasUri.Split('?');
                client = new CloudBlobClient(new Uri(split[0]), new StorageCredentials(split[1]));
            }

            return client.ListContainers().Select(x => x.Name).ToList();
        }
        #endregion
    }
}
