/*
 * Implements file operations against Google Cloud Storage through a StorageClient built from a
 * JSON credential. Operations log the call and split the path with GoogleUtil.ParseKey into a
 * bucket and an object name. They turn backslashes in the object name into slashes and fall back
 * to the credential's default bucket when the path names none. Initialize must build a client
 * before any operation can reach storage, and Credentials rebuilds it. Failures surface as
 * GoogleApiException: an ArgumentException from the client is first wrapped as "argexception" and
 * then wrapped again by the outer handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Google;
using Google.Api.Gax;
using Google.Cloud.Storage.V1;

namespace garretec.cloud.io.Google
{
    public class GoogleFile : IGoogleFile
    {
        private readonly ILog _log;
        /// <summary>
        /// Null when Initialize got a NullGoogleCredential, a null credential or empty JSON; only
        /// Initialize sets it.
        /// </summary>
        private StorageClient _client;
        /// <summary>
        /// Kept so that Credentials can reuse it when called without a configuration; Initialize
        /// overwrites it on every call.
        /// </summary>
        private GoogleConfiguration _configuration;
        /// <summary>
        /// Bucket used whenever a parsed path has no bucket of its own; taken from the credential
        /// only when Initialize succeeds.
        /// </summary>
        private string _defaultBucket;

        /// <summary>
        /// The client is built at once, so malformed credential JSON makes construction throw
        /// GoogleApiException.
        /// </summary>
        public GoogleFile(GoogleCredential credential, GoogleConfiguration configuration, ILog log = null)
        {
            _configuration = configuration;
            _log = log;
            Initialize(credential, configuration);
        }

        /// <summary>
        /// A null configuration keeps the current one, so only the credential changes.
        /// </summary>
        public void Credentials(GoogleCredential credential, GoogleConfiguration configuration = null)
        {
            Initialize(credential, configuration ?? _configuration);
        }

        /// <summary>
        /// Static so it can run with any client and default bucket passed in; the instance Download
        /// forwards its own fields.
        /// </summary>
        internal static void Download(string sourceFileName, string destFileName, bool overwrite, ILog log, string defaultBucket, StorageClient client)
        {
            try
            {
                GoogleUtil.Log(log, "GoogleFile.Download", true, sourceFileName, destFileName, overwrite);
                GoogleUtil.ParseKey(sourceFileName, out var _, out var bucket, out var objectName);
                // Backslashes become slashes and a leading "//" is dropped, so "\\dir\a.txt"
                // becomes "dir/a.txt".
                var file = GoogleUtil.ToGoogleFile(objectName);
                bucket = string.IsNullOrEmpty(bucket) ? defaultBucket : bucket;

                // object names may contain slashes for fake directories, which are not created automatically, so create the directory before creating the file
                var directory = Path.GetDirectoryName(destFileName) ?? "";
                // An empty directory means a bare file name in the current directory, which needs
                // no directory created.
                if (directory != "" && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Without overwrite, FileMode.CreateNew throws IOException when the file already
                // exists, and the outer handler wraps it.
                using (var destFileStream = new FileStream(destFileName, overwrite ? FileMode.Create : FileMode.CreateNew))
                {
                    try
                    {
                        client.DownloadObject(bucket, file, destFileStream);
                    }
                    catch (Exception ex)
                    {
                        // leave no empty or partial file behind
                        destFileStream.Dispose();
                        // The handle is released first so the delete can proceed; with overwrite
                        // this also removes a file that existed before and that FileMode.Create
                        // had already emptied.
                        File.Delete(destFileName);
                        if (ex is System.ArgumentException)
                            throw new GoogleApiException("", "argexception", ex);
                        // Other exceptions are rethrown unchanged and are then wrapped once by the
                        // outer catch.
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure in this method, including an already wrapped "argexception", ends
                // up wrapped once more as "exception".
                throw new GoogleApiException("", "exception", ex);
            }
        }

        /// <summary>
        /// EmulatorOrProduction lets the builder target a storage emulator when its environment
        /// setting is present, and production otherwise.
        /// </summary>
        internal void Initialize(GoogleCredential credential, GoogleConfiguration configuration)
        {
            _configuration = configuration;
            // A NullGoogleCredential, a null credential or empty JSON leaves no client and returns
            // without changing the default bucket.
            if (credential is NullGoogleCredential || string.IsNullOrEmpty(credential?.CredentialsJson))
            {
                _client = null;
                return;
            }
            try
            {
                var googleAuthentication = global::Google.Apis.Auth.OAuth2.GoogleCredential.FromJson(credential.CredentialsJson);
                _client = new StorageClientBuilder { Credential = googleAuthentication, EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.Build();
                _defaultBucket = credential.DefaultBucket;
            }
            catch (Exception ex)
            {
                // Clearing the client before rethrowing leaves the instance with no client rather
                // than the previous one.
                _client = null;
                throw new GoogleApiException("", "exception", ex);
            }
        }

        /// <summary>
        /// Copies on the service side between buckets, and each side falls back to the default
        /// bucket on its own.
        /// </summary>
        public virtual void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            try
            {
                GoogleUtil.Log(_log, "GoogleFile.Copy", true, sourceFileName, destFileName, overwrite);
                GoogleUtil.ParseKey(sourceFileName, out var _, out var sourceBucket, out var sourceObjectName);
                var sourceFile = GoogleUtil.ToGoogleFile(sourceObjectName);
                sourceBucket = string.IsNullOrEmpty(sourceBucket) ? _defaultBucket : sourceBucket;

                GoogleUtil.ParseKey(destFileName, out var _, out var destBucket, out var destObjectName);
                var destinationFile = GoogleUtil.ToGoogleFile(destObjectName);
                destBucket = string.IsNullOrEmpty(destBucket) ? _defaultBucket : destBucket;
                try
                {
                    // IfGenerationMatch = 0 makes the service accept the copy only when the
                    // destination object does not yet exist, so overwrite false fails on an
                    // existing target; null options overwrite unconditionally.
                    _client.CopyObject(sourceBucket, sourceFile, destBucket, destinationFile, overwrite ? null : new CopyObjectOptions { IfGenerationMatch = 0 });
                }
                catch (System.ArgumentException ex)
                {
                    throw new GoogleApiException("", "argexception", ex);
                }
            }
            catch (Exception ex)
            {
                throw new GoogleApiException("", "exception", ex);
            }
        }

        /// <summary>
        /// Forwards the current client and default bucket to the static Download.
        /// </summary>
        public virtual void Download(string sourceFileName, string destFileName, bool overwrite)
        {
            Download(sourceFileName, destFileName, overwrite, _log, _defaultBucket, _client);
        }

        public virtual void Upload(string sourceFileName, string destFileName, bool overwrite)
        {
            try
            {
                // Logged as a put, so it counts toward the put total rather than the get total.
                GoogleUtil.Log(_log, "GoogleFile.Upload", false, sourceFileName, destFileName, overwrite);
                GoogleUtil.ParseKey(destFileName, out var _, out var bucket, out var objectName);
                var file = GoogleUtil.ToGoogleFile(objectName);
                bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

                // Only the destination is parsed; the source is a local file opened read-only and
                // streamed to the client.
                using (var source = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read))
                {
                    try
                    {
                        // Same precondition as Copy: without overwrite, the upload is accepted
                        // only if no object with this name exists.
                        _client.UploadObject(bucket, file, null, source, overwrite ? null : new UploadObjectOptions { IfGenerationMatch = 0 });
                    }
                    catch (System.ArgumentException ex)
                    {
                        throw new GoogleApiException("", "argexception", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new GoogleApiException("", "exception", ex);
            }
        }

        public virtual Stream CreateWriteFileStream(string path)
        {
            try
            {
                GoogleUtil.Log(_log, "GoogleFile.CreateWriteFileStream", false, path);
                GoogleUtil.ParseKey(path, out var _, out var bucket, out var objectName);
                var file = GoogleUtil.ToGoogleFile(objectName);
                bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;
                // Nothing is sent yet: the returned stream buffers writes in memory and uploads
                // them with no content type and no existence check when disposed, so the caller
                // must dispose it.
                return new GoogleWriteStream(_client, bucket, file, null);
            }
            catch (Exception ex)
            {
                throw new GoogleApiException("", "exception", ex);
            }
        }

        public virtual Stream OpenReadFileStream(string path)
        {
            try
            {
                GoogleUtil.Log(_log, "GoogleFile.OpenReadFileStream", true, path);
                GoogleUtil.ParseKey(path, out var _, out var bucket, out var objectName);
                var file = GoogleUtil.ToGoogleFile(objectName);
                bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;
                // The whole object is downloaded into memory before the caller reads anything; the
                // caller owns and disposes the returned stream.
                var source = new MemoryStream();
                try
                {
                    _client.DownloadObject(bucket, file, source);
                }
                catch (System.ArgumentException ex)
                {
                    throw new GoogleApiException("", "argexception", ex);
                }

                // The download leaves the position at the end, so rewinding makes reads start at
                // the first byte.
                source.Position = 0;
                return source;
            }
            catch (Exception ex)
            {
                throw new GoogleApiException("", "exception", ex);
            }
        }

        public virtual bool Exists(string path)
        {
            try
            {
                GoogleUtil.Log(_log, "GoogleFile.Exists", true, path);
                GoogleUtil.ParseKey(path, out var _, out var bucket, out var objectName);
                var file = GoogleUtil.ToGoogleFile(objectName);
                bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

                IEnumerable<global::Google.Apis.Storage.v1.Data.Object> objects;
                try
                {
                    // Lists objects whose names start with file, which can include longer names
                    // such as "a.txt.bak" for "a.txt".
                    objects = _client.ListObjects(bucket, file);
                }
                catch (System.ArgumentException ex)
                {
                    // An ArgumentException naming the bucket parameter is reported as not
                    // existing; any other argument error is rethrown and then wrapped.
                    if (ex.ParamName == "bucket")
                    {
                        return false;
                    }
                    else
                    {
                        throw;
                    }
                }

                // Only an exact name match counts, so a prefix hit like "a.txt.bak" does not make
                // "a.txt" exist.
                return objects.Count(x => x.Name == file) == 1;
            }
            catch (Exception ex)
            {
                throw new GoogleApiException("", "exception", ex);
            }
        }

        public virtual void Delete(string path)
        {
            try
            {
                GoogleUtil.Log(_log, "GoogleFile.Delete", false, path);
                GoogleUtil.ParseKey(path, out var _, out var bucket, out var objectName);
                var file = GoogleUtil.ToGoogleFile(objectName);
                bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

                try
                {
                    // There is no existence check first, so a missing object fails inside the
                    // client and ends up wrapped as "exception".
                    _client.DeleteObject(bucket, file);
                }
                catch (System.ArgumentException ex)
                {
                    throw new GoogleApiException("", "argexception", ex);
                }
            }
            catch (Exception ex)
            {
                throw new GoogleApiException("", "exception", ex);
            }
        }

        /// <summary>
        /// Thrown directly outside any handler, as is SetAttributes, so callers see
        /// NotSupportedException rather than GoogleApiException.
        /// </summary>
        public FileAttributes GetAttributes(string fileName)
        {
            throw new NotSupportedException();
        }

        public void SetAttributes(string fileName, FileAttributes fileAttributes)
        {
            throw new NotSupportedException();
        }

        public virtual FsFileInfo GetInfo(string fileName)
        {
            try
            {
                GoogleUtil.Log(_log, "GoogleFile.GetInfo", true, fileName);
                GoogleUtil.ParseKey(fileName, out var _, out var bucket, out var objectName);
                var file = GoogleUtil.ToGoogleFile(objectName);
                bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

                global::Google.Apis.Storage.v1.Data.Object gotObject;
                try
                {
                    gotObject = _client.GetObject(bucket, file);
                }
                catch (System.ArgumentException ex)
                {
                    throw new GoogleApiException("", "argexception", ex);
                }
                var info = new FsFileInfo
                {
                    CreationTimeUtc = (gotObject.Updated ?? gotObject.TimeCreated ?? DateTime.Now).ToUniversalTime(),
                    FullName = GoogleUtil.WinPathToGooglePath(GoogleUtil.ToWinRelativePath(gotObject.Name), fileName),
                    Length = (long)(gotObject.Size ?? 0)
                };

                return info;
            }
            catch (Exception ex)
            {
                throw new GoogleApiException("", "exception", ex);
            }
        }

        public byte[] ReadAllBytes(string path)
        {
            try
            {
                GoogleUtil.Log(_log, "GoogleFile.ReadAllBytes", true, path);
                GoogleUtil.ParseKey(path, out var _, out var bucket, out var objectName);
                var file = GoogleUtil.ToGoogleFile(objectName);
                bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

                // Unlike OpenReadFileStream, the memory stream is disposed here and only a copy of
                // its contents is returned.
                using (var source = new MemoryStream())
                {
                    try
                    {
                        _client.DownloadObject(bucket, file, source);
                    }
                    catch (System.ArgumentException ex)
                    {
                        throw new GoogleApiException("", "argexception", ex);
                    }
                    source.Position = 0;
                    var bytes = source.ToArray();
                    return bytes;
                }
            }
            catch (Exception ex)
            {
                throw new GoogleApiException("", "exception", ex);
            }
        }

        public string ReadAllText(string path)
        {
            // UTF-8 is the default when no encoding is given.
            return ReadAllText(path, Encoding.UTF8);
        }

        public virtual string ReadAllText(string path, Encoding encoding)
        {
            string text;
            try
            {
                GoogleUtil.Log(_log, "GoogleFile.ReadAllText", true, path, encoding);
                GoogleUtil.ParseKey(path, out var _, out var bucket, out var objectName);
                var file = GoogleUtil.ToGoogleFile(objectName);
                bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

                using (var source = new MemoryStream())
                {
                    try
                    {
                        _client.DownloadObject(bucket, file, source);
                    }
                    catch (System.ArgumentException ex)
                    {
                        throw new GoogleApiException("", "argexception", ex);
                    }
                    source.Position = 0;

                    // StreamReader still honours a byte order mark in the data, which can override
                    // the given encoding.
                    using (var reader = new StreamReader(source, encoding))
                    {
                        text = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new GoogleApiException("", "exception", ex);
            }

            return text;
        }
        
        public void WriteAllBytes(string path, byte[] bytes)
        {
            try
            {
                GoogleUtil.Log(_log, "GoogleFile.WriteAllText", false, path, "bytes");
                GoogleUtil.ParseKey(path, out var _, out var bucket, out var objectName);
                var file = GoogleUtil.ToGoogleFile(objectName);
                bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;
                using (var source = new MemoryStream(bytes))
                {
                    try
                    {
                        // There are no upload options, so an existing object with this name is
                        // replaced.
                        _client.UploadObject(bucket, file, null, source);
                    }
                    catch (System.ArgumentException ex)
                    {
                        throw new GoogleApiException("", "argexception", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new GoogleApiException("", "exception", ex);
            }
        }

        public void WriteAllText(string path, string contents)
        {
            WriteAllText(path, contents, Encoding.UTF8);
        }

        public virtual void WriteAllText(string path, string contents, Encoding encoding)
        {
            try
            {
                GoogleUtil.Log(_log, "GoogleFile.WriteAllText", false, path, "contents", encoding);
                GoogleUtil.ParseKey(path, out var _, out var bucket, out var objectName);
                var file = GoogleUtil.ToGoogleFile(objectName);
                bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;
                // Encoding.GetBytes writes no byte order mark, so the object holds only the
                // encoded characters; as with WriteAllBytes, an existing object is replaced.
                using (var source = new MemoryStream(encoding.GetBytes(contents)))
                {
                    try
                    {
                        _client.UploadObject(bucket, file, null, source);
                    }
                    catch (System.ArgumentException ex)
                    {
                        throw new GoogleApiException("", "argexception", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new GoogleApiException("", "exception", ex);
            }
        }
    }
}
