using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon.S3.Util;
using garretec.cloud.io.Framework;
using Nito.AsyncEx;

namespace garretec.cloud.io.AmazonS3
{
    public class S3Directory : IS3Directory, IDirectory
    {
        readonly ILog? _log;
        /// <summary>
        /// Null when Initialize rejected the credential or configuration; every operation
        /// dereferences it, so calls made in that state reach the SDK with no client.
        /// </summary>
        AmazonS3Client? _client;
        S3Configuration _configuration;
        S3Credential _credential;
        /// <summary>
        /// Used whenever ParseKey yields an empty bucket.
        /// </summary>
        string? _defaultBucket;
        TimeSpan _readWriteTimeout;
        TimeSpan _timeout;

        public S3Directory(S3Credential credential, S3Configuration configuration, ILog? log = null)
        {
            _credential = credential;
            _configuration = configuration;
            _log = log;

            Initialize(credential, configuration);
        }

        /// <summary>
        /// Rebuilds the client with new credentials; passing no configuration keeps the current
        /// one.
        /// </summary>
        public void Credentials(S3Credential credential, S3Configuration? configuration = null) { Initialize(credential, configuration ?? _configuration); }

        internal void Initialize(S3Credential credential, S3Configuration configuration)
        {
            _credential = credential;
            _configuration = configuration;

            // Rejects null-object credentials or configurations, and any credential with exactly
            // one of AccessKey and SecretKey set. For example, AccessKey "A" with an empty
            // SecretKey leaves no client, while both empty falls through to the SDK's default
            // credential chain.
            if (credential is NullS3Credential || configuration is NullS3Configuration
                || ((!string.IsNullOrEmpty(credential?.AccessKey) || !string.IsNullOrEmpty(credential?.SecretKey)) && (string.IsNullOrEmpty(credential.AccessKey) || string.IsNullOrEmpty(credential.SecretKey))))
            {
                _client = null;
                return;
            }


            // Both timeouts come from millisecond settings, e.g. 30000 gives a 30-second TimeSpan.
            _readWriteTimeout = new TimeSpan(0, 0, 0, 0, _configuration.ReadWriteTimeoutMs);
            _timeout = new TimeSpan(0, 0, 0, 0, _configuration.TimeoutMs);

            if (string.IsNullOrEmpty(credential.AccessKey))
            {
                //no explicit credentials (e.g. instance credential) will be used by the SDK.
                _client = new AmazonS3Client(new AmazonS3Config { Timeout = _timeout, ReadWriteTimeout = _readWriteTimeout });
            }
            else
            {
                //Explicit credentials will be used to communicate with AWS
                _client = new AmazonS3Client(credential.AccessKey, credential.SecretKey, new AmazonS3Config { ServiceURL = configuration.ServiceUrl, Timeout = _timeout, ReadWriteTimeout = _readWriteTimeout });
            }

            // Set only when a client was built; the early return above skips it.
            _defaultBucket = credential.DefaultBucket;
        }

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

        public virtual void Download(string sourcePath, string destPath)
        {
            S3Util.Log(_log, nameof(S3Directory) + "." + nameof(Download), true, sourcePath, destPath);
            LogCreds();

            // Download treats the source key as a folder, so "bucket/photos" becomes the prefix
            // "photos/".
            S3Util.ParseKey(sourcePath, out _, out var bucket, out var key);
            key = S3Util.ToAmazonPath(key);

            if (!key.EndsWith("/"))
                key += '/';

            bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

            AsyncContext.Run(async () =>
            {
                // Fails fast when the bucket is missing, before any local directory is created.
                if (!await AmazonS3Util.DoesS3BucketExistV2Async(_client, bucket))
                {
                    throw new AmazonS3Exception("bucket does not exist");
                }

                // Requires the folder marker object itself (e.g. "photos/") to exist; a 404 is
                // turned into a clearer exception, while other S3 errors propagate unchanged.
                try
                {
                    (await _client.GetObjectAsync(new GetObjectRequest
                    {
                        BucketName = bucket,
                        Key = key,
                    })).Dispose();
                }
                catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new AmazonS3Exception("key does not exist in bucket");
                }

                if (!Directory.Exists(destPath))
                    Directory.CreateDirectory(destPath);

                var fileTransferUtility = new TransferUtility(_client);

                // Lists every object under the prefix but skips folder markers, because only real
                // files are downloaded.
                var objects = await S3Util.FindObjectsWhere(_client, bucket, s3 => s3.Key.StartsWith(key) && !s3.Key.EndsWith("/"));

                var destRoot = Path.GetFullPath(destPath);

                // Each key is cut to its part after the prefix, e.g. "photos/2020/a.jpg" becomes
                // "2020/a.jpg", and written below destRoot; keys LocalPathFor rejects are dropped.
                objects.Where(o => o.Key != key)
                       .Select(o => (o.Key, FilePath: LocalPathFor(destRoot, o.Key[key.Length..])))
                       .Where(x => x.FilePath != null)
                       .Select(x => fileTransferUtility.DownloadAsync(new TransferUtilityDownloadRequest
                {
                    BucketName = bucket,
                    Key = x.Key,
                    FilePath = x.FilePath
                })).ToList().ForEach(async t => await t);
            });
        }

        private static string? LocalPathFor(string destRoot, string relativeKey)
        {
            // Appending a separator means a sibling such as "/data/outdir" cannot pass the prefix
            // test against root "/data/out".
            var root = Path.EndsInDirectorySeparator(destRoot) ? destRoot : destRoot + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(root, relativeKey));
            // Returns null when the resolved path leaves the root. For example, root "/data/out/"
            // with relative key "../x" resolves to "/data/x", so that key is not downloaded.
            return full.StartsWith(root, StringComparison.Ordinal) ? full : null;
        }

        public virtual void CreateDirectory(string path)
        {
            S3Util.Log(_log, nameof(S3Directory) + "." + nameof(CreateDirectory), false, path);
            LogCreds();


            S3Util.ParseKey(path, out _, out var bucket, out var key);
            key = S3Util.ToAmazonPath(key);
            bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

            // A folder is stored as an empty object whose key ends in '/', e.g. "reports" becomes
            // "reports/".
            if (!key.EndsWith("/"))
                key += "/";

            AsyncContext.Run(async () =>
            {
                var putRequest = new PutObjectRequest { BucketName = bucket, Key = key };
                await _client.PutObjectAsync(putRequest);
            });

        }

        public void Delete(string path) { Delete(path, false); }

        public virtual void Delete(string path, bool recursive)
        {
            S3Util.Log(_log, nameof(S3Directory) + "." + nameof(Delete), false, path, recursive);
            LogCreds();


            S3Util.ParseKey(path, out _, out var bucket, out var key);
            key = S3Util.ToAmazonPath(key);

            bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

            // With no bucket from the path or the default, the delete silently does nothing.
            if (string.IsNullOrWhiteSpace(bucket))
            {
                return;
            }

            // A blank key stays empty, so the prefix below matches every object in the bucket.
            if (!string.IsNullOrWhiteSpace(key) && !key.EndsWith("/"))
                key += '/';

            AsyncContext.Run(async () =>
            {
                var objects = await S3Util.FindObjectsWhere(_client, bucket, o => o.Key.StartsWith(key));

                // Without recursion, only an empty folder is deleted: the prefix must match
                // exactly one object, and that object must be the folder marker itself.
                if (!recursive)
                {
                    if (objects.Count() != 1)
                        return;

                    if (objects[ 0 ].Key != key)
                        return;
                }


                // With recursion, every object under the prefix, including the marker, gets its
                // own delete request.
                var tasks = objects.Select(x => _client.DeleteObjectAsync(bucket, x.Key));

                tasks.ToList().ForEach(async t => await t);
            });
        }

        public virtual bool Exists(string path)
        {
            //... if path is default (null) this is considered evil
            if (path == null)
                return false;

            //... empty string is the default 'bucket' a bucket is always a key
            //... if one can reach it, it exists.
            if (path == "")
                return true;

            // The checks above answer null and "" without logging or contacting S3.
            S3Util.Log(_log, nameof(S3Directory) + "." + nameof(Exists), true, path);
            LogCreds();

            S3Util.ParseKey(path, out _, out var bucket, out var key);
            key = S3Util.ToAmazonPath(key);
            bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

            var result = false;
            AsyncContext.Run(async () =>
            {
                if (!await AmazonS3Util.DoesS3BucketExistV2Async(_client, bucket))
                {
                    result = false;
                    return;
                }

                // A path that names only a bucket counts as existing once the bucket check passes.
                if (key == "")
                {
                    result = true;
                    return;
                }

                // A folder exists when at least one object sits under "key/"; one key is enough,
                // so MaxKeys is 1. For example, "bucket/docs" is true if "docs/readme.txt" exists.
                var objects = await _client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket, Prefix = key + '/', MaxKeys = 1 });

                result = objects.S3Objects.Any();
            });


            return result;
        }


        public string[] GetDirectories(string path) { return GetDirectories(path, "*", SearchOption.TopDirectoryOnly); }

        public string[] GetDirectories(string path, string searchPattern) { return GetDirectories(path, searchPattern, SearchOption.TopDirectoryOnly); }


        /// <summary>
        /// Yields every ancestor folder of a key, each wrapped in slashes. For "/a/b/c.txt" the
        /// file name is cut first, giving "/a/" and "/a/b/". A key ending in '/' is treated as a
        /// folder and kept whole.
        /// </summary>
        internal static IEnumerable<string> Explode(string path)
        {
            if (!path.EndsWith("/"))
            {
                var i = path.LastIndexOf('/');
                path = path[ .. i];
            }


            var parts = path.TrimEnd('/').Split('/').Where(x => x != "").ToArray();

            for (var i = 1; i <= parts.Length; i++)
            {
                var x = string.Join('/', parts.Take(i));
                yield return "/" + x + "/";
            }
        }

        public virtual string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
        {
            S3Util.Log(_log, nameof(S3Directory) + "." + nameof(GetDirectories), true, path, searchPattern, searchOption);
            LogCreds();


            S3Util.ParseKey(path, out _, out var bucket, out var key);
            key = S3Util.ToAmazonPath(key);
            bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

            // Normalizes the key to "/x/" form so it compares directly with the output of Explode.
            if (!key.StartsWith("/"))
                key = "/" + key;

            if (!key.EndsWith("/"))
                key += "/";


            string[] result = null;
            AsyncContext.Run(async () =>
            {
                // Folders are not listed from S3; they are derived from all object keys in the
                // bucket, so implicit folders without marker objects appear too.
                var objects = await S3Util.FindObjectsWhere(_client, bucket, _ => true);
                var dirs = objects.Select(o => "/" + o.Key)
                                  .SelectMany(Explode).Distinct()
                                  .OrderBy(x => x).ToList();

                // Keeps only folders under the key. In top-directory mode, folders nested deeper
                // are removed, and finally the key itself is removed. For key "/docs/" with
                // "/docs/", "/docs/a/" and "/docs/a/b/", only "/docs/a/" remains.
                dirs.RemoveAll(k => !k.StartsWith(key));
                if (searchOption == SearchOption.TopDirectoryOnly)
                    dirs.RemoveAll(k => k[ key.Length .. ].TrimEnd('/').Contains('/'));
                dirs.RemoveAll(k => k?.Length <= key.Length);

                if (searchPattern != "*")
                { 
                    var regEx = S3Util.WildcardToRegex(searchPattern);
                    // The wildcard is matched against the last folder name only, e.g. "a*" keeps
                    // "/docs/abc/".
                    dirs.RemoveAll(k => !Regex.IsMatch(k.TrimEnd('/').Split('/').Last(), regEx));
                }

                result = dirs.Select(k => k.Trim('/')).Distinct().ToArray();

                if (path.StartsWith("S3:", StringComparison.InvariantCultureIgnoreCase))
                {
                    result = result.Select(fn => "S3://" + bucket + "/" +  fn).ToArray();
                }
                
                // A path without '/' is taken as backslash style, so results switch to
                // backslashes.
                if (!path.Contains('/'))
                    result = result.Select(fn => fn.Replace('/', '\\')).ToArray();
                
            });

            return result;
        }


        public string[] GetFiles(string path) { return GetFiles(path, "*", SearchOption.TopDirectoryOnly); }

        public string[] GetFiles(string path, string searchPattern) { return GetFiles(path, searchPattern, SearchOption.TopDirectoryOnly); }

        public virtual string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            S3Util.Log(_log, nameof(S3Directory) + "." + nameof(GetFiles), true, path, searchPattern, searchOption);
            LogCreds();

            S3Util.ParseKey(path, out _, out var bucket, out var key);
            key = S3Util.ToAmazonPath(key);
            bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;


            string[] result = null;
            AsyncContext.Run(async () =>
            {
                // Turns the key into a folder prefix unless it is blank, which lists from the
                // bucket root.
                if (!string.IsNullOrWhiteSpace(key) && !key.EndsWith("/"))
                    key += '/';


                var regEx = S3Util.WildcardToRegex(searchPattern);

                var objects = await S3Util.FindObjectsWhere(_client, bucket,
                                                            candidate =>
                                                            {
                                                                // Folder markers are skipped; the file name, i.e.
                                                                // the last key segment, must match the wildcard
                                                                // case-insensitively.
                                                                if (candidate.Key.EndsWith("/"))
                                                                    return false;

                                                                if (!candidate.Key.StartsWith(key))
                                                                    return false;

                                                                if (!Regex.IsMatch(candidate.Key.Split('/').Last(), regEx, RegexOptions.IgnoreCase))
                                                                    return false;

                                                                // The remainder after the prefix decides depth. With
                                                                // key "docs/", "docs/a.txt" passes in top mode,
                                                                // while "docs/sub/b.txt" does so only in
                                                                // AllDirectories mode.
                                                                var fn = candidate.Key[key.Length ..];

                                                                //... using '/' as folder separators
                                                                if (searchOption == SearchOption.TopDirectoryOnly && fn.Contains("/"))
                                                                    return false;

                                                                return true;
                                                            });

                // Results are full object keys, not names relative to the requested folder.
                result = objects.Select(o => o.Key).ToArray();

                if (path.StartsWith("S3:", StringComparison.InvariantCultureIgnoreCase))
                {
                    result = result.Select(fn => "S3://" + bucket + "/" + fn).ToArray();
                }

                if (!path.Contains('/'))
                    result = result.Select(fn => fn.Replace('/', '\\')).ToArray();
                
            });

            return result;
        }

        /// <summary>
        /// Neither attribute operation has an S3 counterpart here; both always throw
        /// NotSupportedException.
        /// </summary>
        public FileAttributes GetAttributes(string path)
        {
            throw new NotSupportedException();
        }

        public void SetAttributes(string path, FileAttributes fileAttributes)
        {
            throw new NotSupportedException();
        }

        public virtual FsDirectoryInfo GetInfo(string path)
        {
            S3Util.Log(_log, nameof(S3Directory) + "." + nameof(GetInfo), true, path);
            LogCreds();


            S3Util.ParseKey(path, out _, out var bucket, out var key);
            key = S3Util.ToAmazonPath(key);
            bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

            //... no try/catch ... let the test fail immediately, it is much easier
            //... to understand when looking at the test log report.
            FsDirectoryInfo result = null;
            AsyncContext.Run(async () =>
            {
                // CreationTimeUtc starts at DateTime.MinValue and stays there when no object
                // matches the key.
                result = new FsDirectoryInfo
                         { FullName = path, CreationTimeUtc = DateTime.MinValue };

                string startAfter = null;

                // Pages through the whole bucket, passing the last key of each page as StartAfter,
                // until a page comes back empty.
                while (true)
                {
                    var resp = await _client.ListObjectsV2Async(new ListObjectsV2Request
                    { BucketName = bucket, StartAfter = startAfter });

                    if (!resp.S3Objects.Any())
                        break;

                    // Only keys with the prefix count; the latest LastModified among them is
                    // reported as the creation time.
                    foreach (var s3 in resp.S3Objects.Where(s3 => s3.Key.StartsWith(key)))
                    {
                        if (s3.LastModified.ToUniversalTime() > result.CreationTimeUtc)
                            result.CreationTimeUtc = s3.LastModified.ToUniversalTime();
                    }

                    startAfter = resp.S3Objects.Last().Key;
                }
            });

            return result;
        }

        public string GetRegion(string path)
        {
            S3Util.Log(_log, nameof(S3Directory) + "." + nameof(GetRegion), true, path);
            LogCreds();


            var result = default(string);
            AsyncContext.Run(async () =>
            {
                try
                {
                    // Any failure, from parsing through the SDK call, is swallowed and reported as
                    // an empty string.
                    S3Util.ParseKey(path, out _, out var bucket, out var key);

                    var response = await _client.GetBucketLocationAsync(bucket);

                    // S3 reports an empty location for buckets in us-east-1, so that case is
                    // mapped to its region name.
                    result = string.IsNullOrWhiteSpace(response.Location.Value) ? RegionEndpoint.USEast1.SystemName : response.Location.Value;
                }
                catch
                {
                    result = string.Empty;
                }
            });

            return result;
        }

        /// <summary>
        /// Returns every bucket visible to the client; initialPath is only logged.
        /// </summary>
        public List<string> GetBuckets(string initialPath)
        {
            S3Util.Log(_log, nameof(S3Directory) + "." + nameof(GetBuckets), true, initialPath);
            LogCreds();


            var result = new List<string>();
            AsyncContext.Run(async () =>
            {
                var buckets = await _client.ListBucketsAsync();
                result.AddRange(buckets.Buckets.Select(b => b.BucketName));
            });

            return result;
        }
    }
}
