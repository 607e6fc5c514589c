using System;
using System.Net;
using System.IO;
using System.Text;
using Microsoft.Azure.Storage;
using garretec.cloud.io.Framework;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using Nito.AsyncEx;
using Microsoft.Azure.Storage.Auth;
using Microsoft.Azure.Storage.Blob;

namespace garretec.cloud.io.Azure
{
    /// <summary>
    /// Exposes methods for creating, copying, deleting, and opening Azure files.
    /// </summary>
    public class AzureFile : IAzureFile
    {
        #region Private-Members

        /// <summary>
        /// Optional; AzureUtil.Log checks it for null and the other log calls are null-conditional,
        /// so a null log only silences output.
        /// </summary>
        private readonly ILog _log;
        /// <summary>
        /// Built only for account-key access; set to null by Initialize when the credential or
        /// configuration is a Null stub or the account name is empty, and then
        /// GetContainerReference can only work through a SAS URI.
        /// </summary>
        private CloudBlobClient _client;
        private AzureConfiguration _configuration;
        private AzureCredential _credential;
        /// <summary>
        /// Container used whenever a path carries no container name; set only when Initialize gets
        /// past its early return.
        /// </summary>
        private string _defaultContainer;
        
        #endregion

        #region Constructors-and-Factories

        /// <summary>
        /// File object for Azure implementation.
        /// </summary>
        /// <param name="credential">Credential.</param>
        /// <param name="configuration">Configuration.</param>
        /// <param name="log">Log.</param>
        public AzureFile(AzureCredential credential, AzureConfiguration configuration, ILog log = null)
        {
            _credential = credential;
            _configuration = configuration;
            _log = log;
            // Initialize assigns the credential and configuration again and decides whether a
            // client is built.
            Initialize(credential, configuration);
        }

        /// <summary>
        /// (New) Credentials used to access Azure.
        /// </summary>
        public void Credentials(AzureCredential credential, AzureConfiguration configuration = null)
        {
            // Passing no configuration keeps the current one, so only the credential changes; the
            // client and default container are then rebuilt from it.
            Initialize(credential, configuration != null ? configuration : _configuration);
        }
        #endregion

        #region Internal-Methods
        
        internal void Initialize(AzureCredential credential, AzureConfiguration configuration)
        {
            _credential = credential;
            _configuration = configuration;
            
            // Null stubs or a missing account name leave the object without a client; the early
            // return also skips the default container, which keeps any earlier value.
            if (credential is NullAzureCredential || 
                configuration is NullAzureConfiguration ||
                string.IsNullOrEmpty(credential?.AccountName)) {
                _client = null;
                return;
            }
            
            // With UseSas no client is made and _client keeps whatever it held; containers then
            // come from the SAS URI in GetContainerReference.
            if (!configuration.UseSas) {
                var creds = new StorageCredentials(credential.AccountName, credential.AccountKey);
                var account = new CloudStorageAccount(creds, configuration.EndpointSuffix, configuration.UseHttps);
                _client = account.CreateCloudBlobClient();
            }

            _defaultContainer = credential.DefaultContainer;
        }
        
        /// <summary>
        /// Writes the active credentials to the debug log, with the SAS URI passed through
        /// MaskSasUri; it reads _configuration, so Initialize must have stored a non-null one.
        /// </summary>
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

        /// <summary>
        /// Static so the download can run with any container lookup passed as a delegate; the
        /// instance Download passes its own GetContainerReference, default container and log.
        /// </summary>
        internal static void Download(string sourceFileName, string destFileName, bool overwrite, ILog log, string defaultContainer, Func<string, string, CloudBlobContainer> getContainerReference)
        {
            AzureUtil.Log(log, nameof(AzureFile) + "." + nameof(Download), true, sourceFileName, destFileName, overwrite);
            
            AzureUtil.ParseKey(sourceFileName, out _, out var containerName, out var blobName);
            blobName = AzureUtil.ToAzureFile(blobName);
            // An empty container in the path falls back to the default, e.g. a bare "dir\file.txt"
            // becomes blob "dir/file.txt" in the default container.
            containerName = string.IsNullOrEmpty(containerName) ? defaultContainer : containerName;
            
            // The local target folder is created first because writing the file needs it; a bare
            // file name has an empty directory part and skips this step.
            string dirName = Path.GetDirectoryName(destFileName) ?? "";
            if (dirName != "" && !Directory.Exists(dirName))
            {
                Directory.CreateDirectory(dirName);
            }

            var container = getContainerReference(containerName, null);
            var blockBlob = container.GetBlockBlobReference(blobName);
            // MD5 checking of the downloaded content is turned off, so a missing or differing
            // stored hash does not stop the download.
            var options = new BlobRequestOptions { DisableContentMD5Validation = true };
            // Without overwrite, FileMode.CreateNew makes the call fail if the local file already
            // exists; with it, FileMode.Create replaces the file.
            blockBlob.DownloadToFile(destFileName, overwrite ? FileMode.Create : FileMode.CreateNew, null, options);
        }
        
        #endregion

        #region Private-Methods

        /// <summary>
        /// Uses the SAS URI when the configuration asks for it, or as a fallback when no client
        /// exists but a SAS URI was given; SasUri turns it into a container URI, or a blob URI when
        /// blobName is set. Otherwise the client supplies the reference, and with no client the
        /// result is null.
        /// </summary>
        private CloudBlobContainer GetContainerReference(string containerName, string blobName = null)
        {
            CloudBlobContainer container;
            
            if (_configuration.UseSas || (_client == null && !string.IsNullOrEmpty(_credential.AzureSasUri)))
            {
                container = new CloudBlobContainer(new Uri(AzureUtil.SasUri(_credential.AzureSasUri, containerName, blobName, _log)));
            }
            else
            {
                container = _client?.GetContainerReference(containerName);
            }

            return container;
        }
        #endregion

        #region Public-Methods

        /// <inheritdoc />
        public virtual void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            AzureUtil.Log(_log, nameof(AzureFile) + "." + nameof(Copy), true, sourceFileName, destFileName, overwrite);
            LogCreds();
            
            // Source and destination are parsed separately, so a copy can cross containers; each
            // falls back to the default container on its own.
            AzureUtil.ParseKey(sourceFileName, out _, out var sourceContainerName, out var blobNameSource);
            blobNameSource = AzureUtil.ToAzureFile(blobNameSource);
            sourceContainerName = string.IsNullOrEmpty(sourceContainerName) ? _defaultContainer : sourceContainerName;
            
            AzureUtil.ParseKey(destFileName, out _, out var destContainerName, out var blobNameDest);
            blobNameDest = AzureUtil.ToAzureFile(blobNameDest);
            destContainerName = string.IsNullOrEmpty(destContainerName) ? _defaultContainer : destContainerName;
            
            var sourceContainer = GetContainerReference(sourceContainerName);
            var sBlockBlob = sourceContainer.GetBlockBlobReference(blobNameSource);
            
            var destContainer = GetContainerReference(destContainerName);
            var dBlockBlob = destContainer.GetBlockBlobReference(blobNameDest);

            // Without overwrite the if-not-exists condition makes the service refuse the copy when
            // the destination blob exists, which surfaces as a StorageException.
            AsyncContext.Run(async () => await dBlockBlob.StartCopyAsync(sBlockBlob, null, overwrite ? null : AccessCondition.GenerateIfNotExistsCondition(), null, null));

            // the copy may go on on the server after it started; wait for its end
            while (dBlockBlob.CopyState.Status == CopyStatus.Pending)
            {
                // Polls every half second; FetchAttributes refreshes CopyState from the service,
                // so the loop sees the status change.
                Thread.Sleep(500);
                dBlockBlob.FetchAttributes();
            }

            // Any final state other than Success, such as Failed or Aborted, is raised with the
            // service's status description.
            if (dBlockBlob.CopyState.Status != CopyStatus.Success)
                throw new StorageException($"copy {dBlockBlob.CopyState.Status}: {dBlockBlob.CopyState.StatusDescription}");
        }

        /// <inheritdoc />
        public virtual void Download(string sourceFileName, string destFileName, bool overwrite) 
        {
            LogCreds();
            // Delegates to the static Download, passing this instance's container lookup so SAS
            // and client access behave as in the other methods.
            Download(sourceFileName, destFileName, overwrite, _log, _defaultContainer, GetContainerReference);
        }

        /// <inheritdoc />
        public virtual void Upload(string sourceFileName, string destFileName, bool overwrite) 
        { 
            // Counted as a put in the call statistics, while Download and Copy count as gets.
            AzureUtil.Log(_log, nameof(AzureFile) + "." + nameof(Upload), false, sourceFileName, destFileName, overwrite);
            LogCreds();
            
            AzureUtil.ParseKey(destFileName, out _, out var containerName, out var blobName);
            blobName = AzureUtil.ToAzureFile(blobName);
            containerName = string.IsNullOrEmpty(containerName) ? _defaultContainer : containerName;

            var container = GetContainerReference(containerName);
            var blockBlob = container.GetBlockBlobReference(blobName);
            // The same if-not-exists condition makes the upload fail when overwrite is false and
            // the blob already exists.
            AsyncContext.Run(async () => await blockBlob.UploadFromFileAsync(sourceFileName, overwrite ? null : AccessCondition.GenerateIfNotExistsCondition(), null, null));
        }

        /// <inheritdoc />
        public virtual Stream CreateWriteFileStream(string path)
        {
            AzureUtil.Log(_log, nameof(AzureFile) + "." + nameof(CreateWriteFileStream), false, path);
            LogCreds();
            
            AzureUtil.ParseKey(path, out _, out var containerName, out var blobName);
            blobName = AzureUtil.ToAzureFile(blobName);
            containerName = string.IsNullOrEmpty(containerName) ? _defaultContainer : containerName;
            
            var container = GetContainerReference(containerName);
            var bBlob = container.GetBlockBlobReference(blobName);
            // Nothing is sent yet: the returned stream buffers in memory and uploads to this blob
            // when disposed, so callers must dispose it.
            return new AzureWriteStream(bBlob);
        }

        /// <inheritdoc />
        public virtual Stream OpenReadFileStream(string path)
        {
            AzureUtil.Log(_log, nameof(AzureFile) + "." + nameof(OpenReadFileStream), true, path);
            LogCreds();
            
            AzureUtil.ParseKey(path, out _, out var containerName, out var blobName);
            blobName = AzureUtil.ToAzureFile(blobName);
            containerName = string.IsNullOrEmpty(containerName) ? _defaultContainer : containerName;
            
            var container = GetContainerReference(containerName);
            var blockBlob = container.GetBlockBlobReference(blobName);
            // The returned stream reads from the service as it is consumed; MD5 validation is off
            // as in the downloads.
            return blockBlob.OpenRead(null, new BlobRequestOptions { DisableContentMD5Validation = true });
        }

        /// <inheritdoc />
        public virtual bool Exists(string path)
        {
            AzureUtil.Log(_log, nameof(AzureFile) + "." + nameof(Exists), true, path);
            LogCreds();
            
            AzureUtil.ParseKey(path, out _, out var containerName, out var blobName);
            blobName = AzureUtil.ToAzureFile(blobName);
            containerName = string.IsNullOrEmpty(containerName) ? _defaultContainer : containerName;
            
            var container = GetContainerReference(containerName);
            var blockBlob = container.GetBlockBlobReference(blobName);
            
            // A 400 Bad Request from the service is reported as "does not exist"; every other
            // storage error is rethrown unchanged.
            try
            {
                return blockBlob.Exists();
            }
            catch (StorageException ex)
            {
                if ((ex.InnerException is WebException we))
                {
                    if (we.Status == WebExceptionStatus.ProtocolError)
                    {
                        if ((we.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.BadRequest)
                        {
                            return false;
                        }
                    }
                }
		
                throw;
            }
        }

        /// <inheritdoc />
        public virtual void Delete(string path)
        {
            AzureUtil.Log(_log, nameof(AzureFile) + "." + nameof(Delete), false, path);
            LogCreds();
            
            AzureUtil.ParseKey(path, out _, out var containerName, out var blobName);
            blobName = AzureUtil.ToAzureFile(blobName);
            containerName = string.IsNullOrEmpty(containerName) ? _defaultContainer : containerName;
            
            var container = GetContainerReference(containerName);
            var blockBlob = container.GetBlockBlobReference(blobName);
            
            AsyncContext.Run(async () => await blockBlob.DeleteAsync());
        }

        /// <inheritdoc />
        public FileAttributes GetAttributes(string fileName)
        {
            // Both attribute methods always throw NotSupportedException.
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public void SetAttributes(string fileName, FileAttributes fileAttributes)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public virtual FsFileInfo GetInfo(string fileName)
        {
            AzureUtil.Log(_log, nameof(AzureFile) + "." + nameof(GetInfo), true, fileName);
            LogCreds();
            
            AzureUtil.ParseKey(fileName, out _, out var containerName, out var blobName);
            blobName = AzureUtil.ToAzureFile(blobName);
            containerName = string.IsNullOrEmpty(containerName) ? _defaultContainer : containerName;
            
            var container = GetContainerReference(containerName);
            var blockBlob = container.GetBlockBlobReference(blobName);
            // FetchAttributes fills Properties; without it LastModified and Length would not
            // reflect the stored blob.
            AsyncContext.Run(async () => await blockBlob.FetchAttributesAsync());
            
            FsFileInfo info = new FsFileInfo();
            // The blob's last-modified time stands in for the creation time; if the service
            // returns none, the current UTC time is used.
            info.CreationTimeUtc = blockBlob.Properties.LastModified.HasValue ? blockBlob.Properties.LastModified.GetValueOrDefault().UtcDateTime : DateTime.Now.ToUniversalTime();
            info.FullName = AzureUtil.WinPathToAzurePath(AzureUtil.ToWinRelativePath(blockBlob), fileName);
            info.Length = blockBlob.Properties.Length;

            return info;
        }

        /// <inheritdoc />
        public byte[] ReadAllBytes(string path)
        {
            AzureUtil.Log(_log, nameof(AzureFile) + "." + nameof(ReadAllBytes), true, path);
            LogCreds();
            
            AzureUtil.ParseKey(path, out _, out var containerName, out var blobName);
            blobName = AzureUtil.ToAzureFile(blobName);
            containerName = string.IsNullOrEmpty(containerName) ? _defaultContainer : containerName;
            
            var container = GetContainerReference(containerName);
            var blockBlob = container.GetBlockBlobReference(blobName);

            // The whole blob is buffered in memory before the array is returned, so a large blob
            // costs its full size in memory.
            using var ms = new MemoryStream();
            var options = new BlobRequestOptions { DisableContentMD5Validation = true };
            blockBlob.DownloadToStream(ms, null, options);
            ms.Position = 0;
            return ms.ToArray();
        }

        /// <inheritdoc />
        public string ReadAllText(string path)
        {
            return ReadAllText(path, Encoding.UTF8);
        }
        
        /// <inheritdoc />
        public virtual string ReadAllText(string path, Encoding encoding)
        {
            AzureUtil.Log(_log, nameof(AzureFile) + "." + nameof(ReadAllText), true, path, encoding);
            LogCreds();
            
            AzureUtil.ParseKey(path, out _, out var containerName, out var blobName);
            blobName = AzureUtil.ToAzureFile(blobName);
            containerName = string.IsNullOrEmpty(containerName) ? _defaultContainer : containerName;
            
            var container = GetContainerReference(containerName);
            var blockBlob = container.GetBlockBlobReference(blobName);

            using var ms = new MemoryStream();
            var options = new BlobRequestOptions { DisableContentMD5Validation = true };
            blockBlob.DownloadToStream(ms, null, options);
            // The download leaves the position at the end; rewinding lets the reader decode from
            // the first byte.
            ms.Position = 0;
            using var sr = new StreamReader(ms, encoding);
            return sr.ReadToEnd();
        }

        /// <inheritdoc/>
        public void WriteAllBytes(string path, byte[] bytes)
        {
            AzureUtil.Log(_log, nameof(AzureFile) + "." + nameof(WriteAllBytes), false, path, "bytes");
            LogCreds();
            
            AzureUtil.ParseKey(path, out _, out var containerName, out var blobName);
            blobName = AzureUtil.ToAzureFile(blobName);
            containerName = string.IsNullOrEmpty(containerName) ? _defaultContainer : containerName;
            
            var container = GetContainerReference(containerName);
            var blockBlob = container.GetBlockBlobReference(blobName);
            // No MD5 hash is stored with the uploaded content, matching the disabled validation on
            // reads.
            var options = new BlobRequestOptions { StoreBlobContentMD5 = false };
            blockBlob.UploadFromByteArray(bytes, 0, bytes.Length, null, options);
        }

        /// <inheritdoc />
        public void WriteAllText(string path, string contents)
        {
            WriteAllText(path, contents, Encoding.UTF8);
        }

        /// <inheritdoc />
        public virtual void WriteAllText(string path, string contents, Encoding encoding)
        {
            AzureUtil.Log(_log, nameof(AzureFile) + "." + nameof(WriteAllText), false, path, "contents", encoding);
            LogCreds();
            
            AzureUtil.ParseKey(path, out _, out var containerName, out var blobName);
            blobName = AzureUtil.ToAzureFile(blobName);
            containerName = string.IsNullOrEmpty(containerName) ? _defaultContainer : containerName;
            
            var container = GetContainerReference(containerName);
            var blockBlob = container.GetBlockBlobReference(blobName);
            // The text is encoded with the given encoding before upload; the two-argument overload
            // passes UTF-8.
            AsyncContext.Run(async () => await blockBlob.UploadTextAsync(contents, encoding, null, new BlobRequestOptions { StoreBlobContentMD5 = false }, new OperationContext()));
        }
        #endregion
    }
}
