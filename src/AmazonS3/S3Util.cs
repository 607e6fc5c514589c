using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;

namespace garretec.cloud.io.AmazonS3
{
    internal static class S3Util
    {
        private static readonly string LwIdentifier = "LW:";
        /// <summary>
        /// ParseKeyV1 compares the first colon-separated field with this, ignoring case, and then
        /// re-appends ":" to form the identifier.
        /// </summary>
        internal static readonly string S3IdentifierNoColon = "S3";
        private static readonly string S3IdentifierV1 = "S3:";
        private static readonly string S3IdentifierV2a = "S3://";
        private static readonly string S3IdentifierV2b = @"S3:\\";
        /// <summary>
        /// Locker guards _gets and _puts, which are shared by every caller in the process and are
        /// never reset.
        /// </summary>
        private static readonly Object Locker = new object();
        private static int _gets;
        private static int _puts;

        /// <summary>
        /// Adds one to the get or put counter and writes a debug line with the function name, the
        /// comma-joined args and the running total for that kind. It returns before counting when
        /// log is null, so calls made without a logger are not counted. The message is built under
        /// the lock and written outside it.
        /// </summary>
        public static void Log(ILog log, string func, bool get, params object[] args)
        {
            if (log == null) return;
            string message;
            lock (Locker)
            {
                if (get)
                {
                    _gets += 1;
                }
                else
                {
                    _puts += 1;
                }
                message = $"{func}({(args == null ? "" : string.Join(",", args))}), amazon s3 {(get ? "get" : "put")} total: {(get ? _gets : _puts)}";
            }
            log.Debug(message);
        }

        #region IsXXX Methods
        public static bool IsS3(string path)
        {
            if (IsS3V2(path)) return true;
            if (IsS3V1(path)) return true;
            if (IsLw(path)) return true;
            return false;
        }
        private static bool IsLw(string x)
        {
            return x != null && x.StartsWith(LwIdentifier, StringComparison.OrdinalIgnoreCase);
        }
        private static bool IsS3V1(string x)
        {
            return x != null && x.StartsWith(S3IdentifierV1, StringComparison.OrdinalIgnoreCase);
        }
        private static bool IsS3V2(string x)
        {
            return x != null && (x.StartsWith(S3IdentifierV2a, StringComparison.OrdinalIgnoreCase) || x.StartsWith(S3IdentifierV2b, StringComparison.OrdinalIgnoreCase));
        }
        #endregion

        #region ToKey Methods
        /// <summary>
        /// Any identifier without a V2 prefix, including null, is built in the colon form.
        /// </summary>
        public static string ToKey(string identifier, string bucket, string key)
        {
            if (IsS3V2(identifier)) return ToKeyV2(identifier, bucket, key);
            return ToKeyV1(identifier, bucket, key);
        }
        /// <summary>
        /// Concatenates the identifier, bucket + ":" and the key, skipping null parts. For example
        /// ("S3:", "bk", "d/f") gives "S3:bk:d/f". When all three are null, the result is null.
        /// </summary>
        private static string ToKeyV1(string identifier, string bucket, string key)
        {
            string result = null;
            if (identifier != null)
            {
                result = identifier;
            }
            if (bucket != null)
            {
                result += (bucket + ":");
            }
            if (key != null)
            {
                result += key;
            }
            return result;
        }
        private static string ToKeyV2(string identifier, string bucket, string key)
        {
            if (string.IsNullOrEmpty(identifier)) throw new ArgumentException("identifier cannot be null or empty");
            if (string.IsNullOrEmpty(bucket)) throw new ArgumentException("bucket cannot be null or empty");
            string separator = (key != null && key.Contains(@"\")) ? @"\" : "/";

            string result = null;
            if (!string.IsNullOrEmpty(identifier))
            {
                result = identifier;
            }
            if (!string.IsNullOrEmpty(bucket))
            {
                result += bucket;
            }
            if (!string.IsNullOrEmpty(key))
            {
                result += ((string.IsNullOrEmpty(result) == true) ? "" : separator) + key;
            }
            return result;
        }
        #endregion

        #region ParseKey Methods
        /// <summary>
        /// The V2 parser throws on malformed input; the colon parser never throws and falls back to
        /// treating the whole input as the key.
        /// </summary>
        public static void ParseKey(string inputKey, out string outputIdentifier, out string outputBucket, out string outputKey)
        {
            if (IsS3V2(inputKey))
            {
                ParseKeyV2(inputKey, out outputIdentifier, out outputBucket, out outputKey);
                return;
            }
            ParseKeyV1(inputKey, out outputIdentifier, out outputBucket, out outputKey);
        }

        private static void ParseKeyV1(string inputKey, out string outputIdentifier, out string outputBucket, out string outputKey)
        {
            outputIdentifier = null;
            outputBucket = null;
            outputKey = null;
            // Null input leaves all outputs null, and empty input yields an empty key only.
            if (inputKey == null) return;
            if (inputKey == string.Empty)
            {
                outputKey = string.Empty;
                return;
            }
            string[] f = inputKey.Split(':');
            if (f.Length == 0) return;
            if (f.Length == 1)
            {
                outputKey = f[0];
                return;
            }
            // "S3:k" gives identifier "S3:" and key "k". Any other two-field input, such as
            // "C:\dir", is returned whole as the key.
            if (f.Length == 2)
            {
                if (f[0].Equals(S3IdentifierNoColon, StringComparison.OrdinalIgnoreCase))
                {
                    outputIdentifier = f[0] + ":";
                    outputKey = f[1];
                    return;
                }
                outputKey = inputKey;
                return;
            }
            if (f.Length == 3)
            {
                if (f[0].Equals(S3IdentifierNoColon, StringComparison.OrdinalIgnoreCase))
                {
                    // A one-character second field is read as a drive letter. "S3:C:\dir" gives
                    // identifier "S3:" and key "C:\dir", with n = 3 skipping "S3:", and no bucket.
                    if (f[1].Length == 1)
                    {
                        outputIdentifier = f[0] + ":";
                        int n = f[0].Length + 1;
                        outputKey = inputKey.Substring(n, inputKey.Length - n);
                        return;
                    }
                    // "S3:bk:d/f" gives identifier "S3:", bucket "bk" and key "d/f".
                    outputIdentifier = f[0] + ":";
                    outputBucket = f[1];
                    outputKey = f[2];
                    return;
                }
                outputKey = inputKey;
                return;
            }
            if (f.Length > 3)
            {
                if (f[0].Equals(S3IdentifierNoColon, StringComparison.OrdinalIgnoreCase))
                {
                    if (f[1].Length == 1)
                    {
                        outputIdentifier = f[0] + ":";
                        int n = f[0].Length + 1;
                        outputKey = inputKey.Substring(n, inputKey.Length - n);
                        return;
                    }
                    outputIdentifier = f[0] + ":";
                    outputBucket = f[1];
                    // The key is cut from the original string rather than from f, so later colons
                    // survive. "S3:bk:x:y" gives n2 = 3 + 2 + 1 = 6 and key "x:y".
                    int n2 = f[0].Length + 1 + f[1].Length + 1;
                    outputKey = inputKey.Substring(n2, inputKey.Length - n2);
                    return;
                }
                outputKey = inputKey;
                return;
            }
        }
        /// <summary>
        /// Throws when the input is null, empty or lacks a V2 prefix. The outputs are set to null
        /// first because out parameters must be assigned before the throw.
        /// </summary>
        private static void ParseKeyV2(string inputKey, out string outputIdentifier, out string outputBucket, out string outputKey)
        {
            outputIdentifier = null;
            outputBucket = null;
            outputKey = null;
            if (string.IsNullOrEmpty(inputKey)) throw new ArgumentException("inputKey cannot be null or empty");
            if (!IsS3V2(inputKey)) throw new ArgumentException("inputKey does not include s3 identifier " + S3IdentifierV2a);

            outputIdentifier = inputKey.Substring(0, 5);
            string path = inputKey.Substring(5, inputKey.Length - 5);
            string separator = (path.Contains(@"\")) ? @"\" : "/";
            // Splits on a backslash if the remainder contains one, otherwise on a slash; empty
            // entries are dropped.
            string[] f = path.Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries);

            if (f.Length == 0) throw new ArgumentException("inputKey is not in legal format S3://bucket/folder");
            if (f.Length == 1)
            {
                outputBucket = f[0];
                outputKey = string.Empty;
                return;
            }
            outputBucket = f[0];
            int n = f[0].Length + 1;
            outputKey = path.Substring(n, path.Length - n);
        }
        #endregion

        /// <summary>
        /// Allow '\\' to be replace by '/'.  
        /// Allow trailing '\\' and '/' to be removed.  
        /// S3 does not permit leading '\\' or '/'.  
        /// </summary>
        public static string ToAmazonPath(string key)
        {
            if (key == null) return null;
            if (key == string.Empty) return string.Empty;

            string result = key;
            result = result.Replace(@"\", "/");
            // This strips at most two leading slashes and one trailing slash. "\\a\b\" becomes
            // "//a/b/", then "a/b".
            if (result.StartsWith("/")) result = result.Substring(1, result.Length - 1);
            if (result.StartsWith("/")) result = result.Substring(1, result.Length - 1);
            if (result.EndsWith("/")) result = result.Substring(0, result.Length - 1);
            return result;
        }

        /// <summary>
        /// Given fullname, return path without bucket.  Given initialPath, return path that has same portion as initialPath.  
        /// </summary>
        public static string S3InfoFullNameToPath(string fullName, string bucket, string initialPath)
        {
            // Takes the text after the first occurrence of the bucket followed by ":\". For
            // example fullName "x\bk:\d\f" with bucket "bk" gives "d\f".
            string target = bucket + ":\\";
            int n = fullName.IndexOf(target, StringComparison.Ordinal);
            string path = fullName.Substring(n + target.Length);

            string identifier;
            string buck;
            string key;
            // initialPath must be non-null, since its StartsWith is called below. The key is
            // rebuilt under initialPath's identifier and bucket.
            ParseKey(initialPath, out identifier, out buck, out key);
            path = ToKey(identifier, buck, path);
            if (initialPath.StartsWith(S3IdentifierV2a, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Replace(@"\", "/");
            }
            else if (initialPath.StartsWith(S3IdentifierV2b, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Replace("/", @"\");
            }
            else if (initialPath.Contains(@"\"))
            {
                path = path.Replace("/", @"\");
            }
            else if (initialPath.Contains("/"))
            {
                path = path.Replace(@"\", "/");
            }

            // Only one backslash is trimmed at each end; slashes are left in place here.
            if (path.StartsWith(@"\")) path = path.Substring(1, path.Length - 1);
            if (path.EndsWith(@"\")) path = path.Substring(0, path.Length - 1);
            return path;
        }

        /// <summary>
        /// Same steps as S3InfoFullNameToPath, but winPath is used directly as the key instead of
        /// being cut out of a full name.
        /// </summary>
        public static string WinPathToS3Path(string winPath, string initialPath)
        {
            string identifier;
            string bucket;
            string key;
            ParseKey(initialPath, out identifier, out bucket, out key);
            string path = ToKey(identifier, bucket, winPath);
            if (initialPath.StartsWith(S3IdentifierV2a, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Replace(@"\", "/");
            }
            else if (initialPath.StartsWith(S3IdentifierV2b, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Replace("/", @"\");
            }
            else if (initialPath.Contains(@"\"))
            {
                path = path.Replace("/", @"\");
            }
            else if (initialPath.Contains("/"))
            {
                path = path.Replace(@"\", "/");
            }

            if (path.StartsWith(@"\")) path = path.Substring(1, path.Length - 1);
            if (path.EndsWith(@"\")) path = path.Substring(0, path.Length - 1);
            return path;
        }
        /// <summary>
        /// Differs from WinPathToS3Path by defaulting to slashes when initialPath has no backslash,
        /// and by trimming one slash and one backslash at each end. For example initialPath
        /// "S3:bk:dir/x" with winPath "d\f" gives "S3:bk:d\f", which becomes "S3:bk:d/f".
        /// </summary>
        public static string ToSameAsInitialPath(string winPath, string initialPath)
        {
            string identifier;
            string bucket;
            string key;
            ParseKey(initialPath, out identifier, out bucket, out key);
            string path = ToKey(identifier, bucket, winPath);

            if (initialPath.StartsWith(S3IdentifierV2a, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Replace(@"\", "/");
            }
            else if (initialPath.StartsWith(S3IdentifierV2b, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Replace("/", @"\");
            }
            else if (initialPath.Contains(@"\"))
            {
                path = path.Replace("/", @"\");
            }
            else
            {
                path = path.Replace(@"\", "/");
            }

            if (path.StartsWith(@"\")) path = path.Substring(1, path.Length - 1);
            if (path.StartsWith("/")) path = path.Substring(1, path.Length - 1);
            if (path.EndsWith(@"\")) path = path.Substring(0, path.Length - 1);
            if (path.EndsWith("/")) path = path.Substring(0, path.Length - 1);
            return path;
        }

        /// <summary>
        /// Each request starts after the last key of the previous page. Matches are appended page
        /// by page in listing order, and client exceptions propagate to the caller.
        /// </summary>
        public static async Task<List<S3Object>> FindObjectsWhere(AmazonS3Client client, string bucket, Func<S3Object, bool> predicate)
        {
            List<S3Object> matchingObjs = new List<S3Object>();
            string startAfter = null;
            while (true)
            {
                var res = await client.ListObjectsV2Async(new ListObjectsV2Request
                {
                    BucketName = bucket,
                    StartAfter = startAfter
                });
                
                // Only an empty page ends the loop, so a bucket listing that takes n pages costs n
                // + 1 requests.
                if (!res.S3Objects.Any()) return matchingObjs;
                matchingObjs.AddRange(res.S3Objects.Where(predicate));
                startAfter = res.S3Objects.Last().Key;
            }
        }

        /// <summary>
        /// Regex.Escape turns * into \* and ? into \?, which are then replaced by ".*" and "."
        /// respectively. The result is anchored for a whole-string match, so "*.txt" becomes
        /// "^.*\.txt$".
        /// </summary>
        public static string WildcardToRegex(string pattern)
        {
            var regexPattern = Regex.Escape(pattern)
                .Replace(@"\*", ".*")
                .Replace(@"\?", ".");
            return $"^{regexPattern}$";
        }
    }
}
