/*
 * Provides file operations on S3 objects through the AWS SDK. Each synchronous call blocks on the
 * SDK's async call through Nito.AsyncEx's AsyncContext.Run. Each public operation logs, resolves
 * its path to a bucket and key with BucketAndKey, and then sends one or two SDK requests. The
 * constructor and Credentials both go through Initialize, which builds or drops the client and the
 * default bucket that later calls use. Reads load the whole object into memory, while
 * CreateWriteFileStream hands back an S3WriteStream that uploads only when it is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Amazon.S3;
using Amazon.S3.Model;
using garretec.cloud.io.Framework;
using Nito.AsyncEx;

namespace garretec.cloud.io.AmazonS3
{
    public class S3File : IS3File, IFile
    {
        readonly ILog? _log;
        /// <summary>
        /// Built by Initialize and used by every operation; it is set to null when the credential
        /// or configuration cannot produce a client.
        /// </summary>
        AmazonS3Client? _client;
        S3Configuration _configuration;
        S3Credential _credential;
        /// <summary>
        /// Fallback bucket for paths that name none; it changes only when Initialize gets far
        /// enough to build a client.
        /// </summary>
        string? _defaultBucket;

        /// <summary>
        /// Stores the arguments and then runs the same setup as Credentials, so the instance can be
        /// used as soon as it is constructed.
        /// </summary>
        public S3File(S3Credential credential, S3Configuration configuration, ILog? log = null)
        {
            _credential = credential;
            _configuration = configuration;
            _log = log;

            Initialize(credential, configuration);
        }

        /// <summary>
        /// Passing no configuration keeps the one stored earlier and changes only the credential.
        /// </summary>
        public void Credentials(S3Credential credential, S3Configuration? configuration = null) { Initialize(credential, configuration ?? _configuration); }

        /// <summary>
        /// The fields are assigned before the checks, so LogCreds reports the latest credential
        /// even when no client is built.
        /// </summary>
        internal void Initialize(S3Credential credential, S3Configuration configuration)
        {
            _credential = credential;
            _configuration = configuration;

            // No client is built for a Null credential or configuration, or when exactly one of
            // AccessKey and SecretKey is set. For example, an AccessKey with an empty SecretKey
            // takes this branch, while both empty goes on to the keyless client below. The early
            // return also leaves _defaultBucket unchanged.
            if (credential is NullS3Credential || configuration is NullS3Configuration
                || ((!string.IsNullOrEmpty(credential?.AccessKey) || !string.IsNullOrEmpty(credential?.SecretKey)) && (string.IsNullOrEmpty(credential.AccessKey) || string.IsNullOrEmpty(credential.SecretKey))))
            {
                _client = null;
                return;
            }


            // The five-argument TimeSpan takes days, hours, minutes, seconds and milliseconds, so
            // a ReadWriteTimeoutMs of 30000 gives 30 seconds.
            var readWriteTimeout = new TimeSpan(0, 0, 0, 0, configuration.ReadWriteTimeoutMs);
            var timeout = new TimeSpan(0, 0, 0, 0, configuration.TimeoutMs);

            // Only the explicit-key branch passes configuration.ServiceUrl; the keyless client
            // leaves ServiceURL unset.
            if (string.IsNullOrEmpty(credential.AccessKey))
            {
                //no explicit credentials (e.g. instance credential) will be used by the SDK.
                _client = new AmazonS3Client(new AmazonS3Config { Timeout = timeout, ReadWriteTimeout = readWriteTimeout });
            }
            else
            {
                //Explicit credentials will be used to communicate with AWS
                _client = new AmazonS3Client(credential.AccessKey, credential.SecretKey, new AmazonS3Config { ServiceURL = configuration.ServiceUrl, Timeout = timeout, ReadWriteTimeout = readWriteTimeout });
            }

            _defaultBucket = credential.DefaultBucket;
        }

        /// <summary>
        /// Runs before each operation and writes the active credential settings to the debug log.
        /// With no AccessKey it writes a single placeholder line and stops.
        /// </summary>
        internal void LogCreds()
        {
            if (string.IsNullOrEmpty(_credential.AccessKey))
            {
                _log?.Debug("AccessKey  : <null>");
                return;
            }

            _log?.Debug("AccessKey  : " + _credential.AccessKey);
            _log?.Debug("SecretKey  : xxxxx" + _credential.SecretKey.TakeLast(5));
            _log?.Debug("ServiceUrl : " + _configuration.ServiceUrl);
        }

        /// <summary>
        /// Parses the path with S3Util.ParseKey, discarding the cloud part, and converts the key
        /// with S3Util.ToAmazonPath. An empty bucket falls back to the default bucket taken from
        /// the credential.
        /// </summary>
        private void BucketAndKey(string path, out string bucket, out string key)
        {
            S3Util.ParseKey(path, out _, out bucket, out key);
            key = S3Util.ToAmazonPath(key);
            bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;
        }

        /// <summary>
        /// The lambda assigns result, and AsyncContext.Run returns only after the lambda has
        /// finished. SDK errors, such as a missing key, propagate out of Run to the caller.
        /// </summary>
        private byte[] GetBytes(string bucket, string key)
        {
            byte[] result = null;
            AsyncContext.Run(async () =>
            {
                using var response = await _client.GetObjectAsync(bucket, key);
                using var ms = new MemoryStream();
                await response.ResponseStream.CopyToAsync(ms);
                result = ms.ToArray();
            });

            return result;
        }

        /// <summary>
        /// Uploads the array as the object's entire content, replacing any object already stored
        /// under that key.
        /// </summary>
        private void PutBytes(string bucket, string key, byte[] bytes)
        {
            AsyncContext.Run(async () =>
            {
                await _client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, InputStream = new MemoryStream(bytes) });
            });
        }

        public virtual void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            // Every public operation logs its own call, then the credential settings, before the
            // path is parsed.
            S3Util.Log(_log, nameof(S3File) + "." + nameof(Copy), true, sourceFileName, destFileName, overwrite);
            LogCreds();

            BucketAndKey(sourceFileName, out var sourceBucket, out var sourceKey);
            BucketAndKey(destFileName, out var destBucket, out var destKey);

            // The destination is checked first, so without overwrite an existing object raises
            // IOException and no copy request is sent.
            if (!overwrite && Exists(destFileName))
                throw new IOException($"The file '{destFileName}' already exists.");

            // CopyObject copies on the S3 side, so the object's bytes do not pass through this
            // process.
            AsyncContext.Run(async () =>
            {
                await _client.CopyObjectAsync(new CopyObjectRequest
                {
                    SourceBucket = sourceBucket,
                    SourceKey = sourceKey,
                    DestinationBucket = destBucket,
                    DestinationKey = destKey
                });
            });
        }

        public virtual void Download(string sourceFileName, string destFileName, bool overwrite)
        {
            S3Util.Log(_log, nameof(S3File) + "." + nameof(Download), true, sourceFileName, destFileName, overwrite);
            LogCreds();

            BucketAndKey(sourceFileName, out var bucket, out var key);

            // GetFullPath resolves a relative destination against the current directory first. A
            // bare name like "bare.txt" then has a real parent folder; GetDirectoryName of the
            // bare name would be empty, which CreateDirectory rejects.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destFileName)));

            AsyncContext.Run(async () =>
            {
                // The object is fetched before the local file is opened, so a missing source fails
                // without leaving a file behind. CreateNew throws IOException when the file exists
                // and overwrite is false.
                using var response = await _client.GetObjectAsync(bucket, key);
                using var destFileStream = new FileStream(destFileName, overwrite ? FileMode.Create : FileMode.CreateNew);
                await response.ResponseStream.CopyToAsync(destFileStream);
            });
        }

        public virtual void Upload(string sourceFileName, string destFileName, bool overwrite)
        {
            S3Util.Log(_log, nameof(S3File) + "." + nameof(Upload), false, sourceFileName, destFileName, overwrite);
            LogCreds();

            BucketAndKey(destFileName, out var bucket, out var key);

            // Same existence guard as Copy, applied to the S3 destination.
            if (!overwrite && Exists(destFileName))
                throw new IOException($"The file '{destFileName}' already exists.");

            AsyncContext.Run(async () =>
            {
                // FilePath has the SDK read the local file itself rather than a stream supplied
                // here.
                await _client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, FilePath = sourceFileName });
            });
        }

        public virtual Stream CreateWriteFileStream(string path)
        {
            S3Util.Log(_log, nameof(S3File) + "." + nameof(CreateWriteFileStream), false, path);
            LogCreds();

            BucketAndKey(path, out var bucket, out var key);
            // Nothing is sent at this point; the returned stream uploads its buffered bytes when
            // it is disposed.
            return new S3WriteStream(_client, bucket, key);
        }

        public virtual Stream OpenReadFileStream(string path)
        {
            S3Util.Log(_log, nameof(S3File) + "." + nameof(OpenReadFileStream), true, path);
            LogCreds();

            BucketAndKey(path, out var bucket, out var key);
            // The whole object is read into memory first, so the returned stream is seekable and
            // no longer depends on the connection.
            return new MemoryStream(GetBytes(bucket, key));
        }

        public virtual bool Exists(string path)
        {
            S3Util.Log(_log, nameof(S3File) + "." + nameof(Exists), true, path);
            LogCreds();

            BucketAndKey(path, out var bucket, out var key);

            var result = false;
            // A metadata request decides existence: success gives true, a 404 AmazonS3Exception
            // gives false, and any other error propagates.
            AsyncContext.Run(async () =>
            {
                try
                {
                    await _client.GetObjectMetadataAsync(bucket, key);
                    result = true;
                }
                catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    result = false;
                }
            });

            return result;
        }

        public virtual void Delete(string path)
        {
            S3Util.Log(_log, nameof(S3File) + "." + nameof(Delete), false, path);
            LogCreds();

            BucketAndKey(path, out var bucket, out var key);

            AsyncContext.Run(async () => await _client.DeleteObjectAsync(bucket, key));
        }

        /// <summary>
        /// Both attribute methods throw NotSupportedException whatever the argument.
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
            S3Util.Log(_log, nameof(S3File) + "." + nameof(GetInfo), true, fileName);
            LogCreds();

            BucketAndKey(fileName, out var bucket, out var key);

            FsFileInfo result = null;
            AsyncContext.Run(async () =>
            {
                var metadata = await _client.GetObjectMetadataAsync(bucket, key);

                // S3 metadata carries a last-modified time but no creation time, so LastModified,
                // converted to UTC, fills CreationTimeUtc.
                result = new FsFileInfo
                {
                    CreationTimeUtc = metadata.LastModified.ToUniversalTime(),
                    FullName = S3Util.WinPathToS3Path(key, fileName),
                    Length = metadata.ContentLength
                };
            });

            return result;
        }

        public byte[] ReadAllBytes(string path)
        {
            S3Util.Log(_log, nameof(S3File) + "." + nameof(ReadAllBytes), true, path);
            LogCreds();

            BucketAndKey(path, out var bucket, out var key);
            return GetBytes(bucket, key);
        }

        /// <summary>
        /// Defaults to UTF-8, the same default WriteAllText uses.
        /// </summary>
        public string ReadAllText(string path) { return ReadAllText(path, Encoding.UTF8); }

        public virtual string ReadAllText(string path, Encoding encoding)
        {
            S3Util.Log(_log, nameof(S3File) + "." + nameof(ReadAllText), true, path, encoding);
            LogCreds();

            BucketAndKey(path, out var bucket, out var key);

            // This StreamReader constructor also honours a byte order mark, which overrides the
            // given encoding.
            using var sr = new StreamReader(new MemoryStream(GetBytes(bucket, key)), encoding);
            return sr.ReadToEnd();
        }

        public void WriteAllBytes(string path, byte[] bytes)
        {
            // The literal "bytes" is logged in place of the array's content.
            S3Util.Log(_log, nameof(S3File) + "." + nameof(WriteAllBytes), false, path, "bytes");
            LogCreds();

            BucketAndKey(path, out var bucket, out var key);
            PutBytes(bucket, key, bytes);
        }

        public void WriteAllText(string path, string contents) { WriteAllText(path, contents, Encoding.UTF8); }

        public virtual void WriteAllText(string path, string contents, Encoding encoding)
        {
            S3Util.Log(_log, nameof(S3File) + "." + nameof(WriteAllText), false, path, "contents", encoding);
            LogCreds();

            BucketAndKey(path, out var bucket, out var key);
            // The whole string is encoded in memory before the upload starts.
            PutBytes(bucket, key, encoding.GetBytes(contents));
        }
    }
}
