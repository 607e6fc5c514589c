using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using garretec.cloud.io.AmazonS3;
using Microsoft.Azure.Storage.Blob;

namespace garretec.cloud.io.Google
{
    internal static class GoogleUtil
    {
        // google has different identifiers
        internal static readonly string GoogleIdentifierNoColon = "GO";
        internal static readonly string GoogleIdentifierNoColon2 = "GS";
        private static readonly string GoogleIdentifierV1 = "go:";
        private static readonly string GoogleIdentifierV2a = "GO://";
        private static readonly string GoogleIdentifierV2b = @"GO:\\";
        private static readonly string GoogleIdentifierV2c = "GS://";
        private static readonly string GoogleIdentifierV2d = @"GS:\\";
        /// <summary>
        /// One lock guards both counters for every caller.
        /// </summary>
        private static readonly object Locker = new object();

        private static int _gets;
        private static int _puts;
        public static void Log(ILog log, string func, bool get, params object[] args)
        {
            if (log != null)
            {
                string message;
                // The counter is bumped and read under the same lock, so the total in a message
                // belongs to that call. The log write happens outside the lock.
                lock (Locker)
                {
                    if (get)
                    {
                        _gets++;
                    }
                    else
                    {
                        _puts++;
                    }

                    var which = get ? "get" : "put";
                    var total = get ? _gets : _puts;
                    message = $"{func}({(args == null ? "" : string.Join(",", args))}), google {which} total: {total}";
                }
                log.Debug(message);
            }
        }

        public static bool IsGoogle(string path)
        {
            return IsGoogleV2(path) || IsGoogleV1(path);
        }

        private static bool IsGoogleV1(string path)
        {
            return path != null && path.StartsWith(GoogleIdentifierV1, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsGoogleV2(string path)
        {
            return path != null && (path.StartsWith(GoogleIdentifierV2a, StringComparison.OrdinalIgnoreCase)
                                    || path.StartsWith(GoogleIdentifierV2b, StringComparison.OrdinalIgnoreCase)
                                    || path.StartsWith(GoogleIdentifierV2c, StringComparison.OrdinalIgnoreCase)
                                    || path.StartsWith(GoogleIdentifierV2d, StringComparison.OrdinalIgnoreCase));
        }

        public static string ToKey(string identifier, string bucket, string objectName)
        {
            // Identifiers of the V2 form go to ToKeyV2. "go:", null and anything else go to
            // ToKeyV1.
            if (IsGoogleV2(identifier))
            {
                return ToKeyV2(identifier, bucket, objectName);
            }
            else
            {
                return ToKeyV1(identifier, bucket, objectName);
            }
        }

        /// <summary>
        /// Returns a valid key object path for the objectName, identifier and bucket 
        /// passed in, may be not going to consistently handle divider issues if unformatted 
        /// values are passed in as opposed to identifier
        /// </summary>
        private static string ToKeyV1(string identifier, string bucket, string objectName)
        {
            // Null parts are skipped. ("go:", "b", "x/y") gives "go:b:x/y", and all-null input
            // gives null.
            string rtn = null;
            if (identifier != null)
            {
                rtn = identifier;
            }
            if (bucket != null)
            {
                rtn += bucket + ":";
            }
            if (objectName != null)
            {
                rtn += objectName;
            }
            return rtn;
        }

        /// <summary>
        /// Returns a valid key object path for the objectName, identifier and bucket 
        /// passed in, correctly formatted on end divider for the identifier (i.e. ":", "//"
        /// or "\\"), consistently handles quotes, throws a ArgumentException if the values
        /// are not in the correct format, matching slashes etc.
        /// </summary>
        private static string ToKeyV2(string identifier, string bucket, string objectName)
        {
            // check values are valid
            if (string.IsNullOrEmpty(identifier))
            {
                throw new ArgumentException("identifier cannot be null or empty");
            }
            if (string.IsNullOrEmpty(bucket))
            {
                throw new ArgumentException("objectName cannot be null or empty");
            }

            // check divider, this is not going to consistently handle divider issues if unformatted values are passed in as opposed to identifier
            string divider = objectName?.Contains(@"\") == true ? @"\" : "/";

            string rtn = null;
            if (!string.IsNullOrEmpty(identifier))
            {
                rtn = identifier;
            }
            if (!string.IsNullOrEmpty(bucket))
            {
                rtn += bucket;
            }
            if (!string.IsNullOrEmpty(objectName))
            {
                rtn += (string.IsNullOrEmpty(rtn) ? "" : divider) + objectName;
            }
            return rtn;
        }

        public static void ParseKey(string inputKey, out string outputIdentifier, out string outputBucketName, out string outputObjectName)
        {
            if (IsGoogleV2(inputKey))
            {
                ParseKeyV2(inputKey, out outputIdentifier, out outputBucketName, out outputObjectName);
            }
            else
            {
                ParseKeyV1(inputKey, out outputIdentifier, out outputBucketName, out outputObjectName);
            }
        }

        /// <summary>
        /// Splits on ':'. Only a first segment of "go" (any case) counts as an identifier;
        /// otherwise the whole input is returned as the object name. Null gives all nulls, and
        /// empty gives an empty object name.
        /// </summary>
        private static void ParseKeyV1(string inputKey, out string outputIdentifier, out string outputBucketName, out string outputObjectName)
        {
            // the problem with this method is that it still needs to be able to parse invalid keys so that for example the identifier,
            // bucket and object or file can be derived from a key, or at least have a valid key defined based on the identifier, bucket and file
            // separated out

            // if we can trust inputKey, then identifier, bucket and object/file are valid
            outputIdentifier = null;
            outputBucketName = null;
            outputObjectName = null;

            if (inputKey == null)
            {
                return;
            }
            if (inputKey == string.Empty)
            {
                outputObjectName = string.Empty;
                return;
            }

            string[] keyArray = inputKey.Split(':');
            int count = keyArray.Length;

            // not a valid array, just return and assume that the output values are nulls
            if (keyArray.Length == 0)
            {
                return;
            }

            // path without a colon
            if (count == 1)
            {
                // (hence no identifier and no bucket), if we can trust the object/file and doesn't need parsing then this is valid
                outputObjectName = keyArray[0];
                return;
            }

            // go:path
            if (count == 2)
            {
                // the object name is not in a correct go format and is just object or file path
                if (!keyArray[0].Equals(GoogleIdentifierNoColon, StringComparison.OrdinalIgnoreCase))
                {
                    // A local path such as "c:\temp" lands here and is kept whole as the object
                    // name.
                    outputObjectName = inputKey;
                    return;
                }

                outputIdentifier = keyArray[0] + ":";
                // "go:path" has no bucket: the identifier is "go:" and the object is "path".
                outputObjectName = keyArray[1];
                return;
            }

            if (count == 3)
            {
                // the object name is not in a correct go format and is just object or file path
                if (!keyArray[0].Equals(GoogleIdentifierNoColon, StringComparison.OrdinalIgnoreCase))
                {
                    outputObjectName = inputKey;
                    return;
                }

                // we have no bucket, return the rest of the inputKey as simply an object/file path
                if (keyArray[1].Length == 1)
                {
                    // A one-character second segment is taken as a drive letter, so "go:c:\temp"
                    // gives object "c:\temp" and no bucket.
                    outputIdentifier = keyArray[0] + ":";
                    // This skips the identifier and its colon: "go" has length 2, plus 1, giving
                    // 3.
                    var objectNameIndex = (keyArray[0].Length + 1);
                    outputObjectName = inputKey.Substring(objectNameIndex, inputKey.Length - objectNameIndex);
                    return;
                }

                // return the identifier, bucket and object/file asked for
                outputIdentifier = keyArray[0] + ":";
                // "go:bkt:obj" gives bucket "bkt" and object "obj".
                outputBucketName = keyArray[1];
                outputObjectName = keyArray[2];
                return;
            }

            // this case is the bit where a : appears in the object path after the bucket as in go:bucket:path:other
            if (count > 3)
            {
                // the object name is not in a correct go format and is just object or file path
                if (!keyArray[0].Equals(GoogleIdentifierNoColon, StringComparison.OrdinalIgnoreCase))
                {
                    outputObjectName = inputKey;
                    return;
                }

                // we have no bucket, return the rest of the inputKey as simply an object/file path
                if (keyArray[1].Length == 1)
                {
                    outputIdentifier = keyArray[0] + ":";
                    var objectNameIndex = (keyArray[0].Length + 1);
                    outputObjectName = inputKey.Substring(objectNameIndex, inputKey.Length - objectNameIndex);
                    return;
                }

                // return the identifier, bucket and object/file asked for
                outputIdentifier = keyArray[0] + ":";
                outputBucketName = keyArray[1];
                // For "go:bkt:a:b" this is 2+1+3+1 = 7, so the object is "a:b" with its inner
                // colon kept.
                var firstIndex = keyArray[0].Length + 1 + keyArray[1].Length + 1;
                outputObjectName = inputKey.Substring(firstIndex, inputKey.Length - firstIndex);
            }
        }

        /// <summary>
        /// Throws for null, empty, a missing V2 identifier, or no bucket. The first segment after
        /// the identifier is the bucket, and the rest is the object name.
        /// </summary>
        private static void ParseKeyV2(string inputKey, out string outputIdentifier, out string outputBucketName, out string outputObjectName)
        {
            // the problem with this method is that it still needs to be able to parse invalid keys so that for example the identifier,
            // bucket and object or file can be derived from a key, or at least have a valid key defined based on the identifier, bucket and file
            // separated out

            // if we can trust inputKey, then identifier, bucket and object/file are valid
            outputIdentifier = null;
            outputBucketName = null;
            outputObjectName = null;

            if (string.IsNullOrEmpty(inputKey))
            {
                throw new ArgumentException("inputKey cannot be null or empty");
            }
            if (!IsGoogleV2(inputKey))
            {
                throw new ArgumentException("inputKey does not include Google identifier " + GoogleIdentifierV2a);
            }

            // Every V2 identifier is five characters long, and its original case is kept.
            outputIdentifier = inputKey.Substring(0, 5);
            string objectString = inputKey.Substring(5, inputKey.Length - 5);

            // One backslash anywhere makes "\" the only divider, so "/" is then not split on.
            string divider = objectString.Contains(@"\") ? @"\" : "/";

            string[] keyArray = objectString.Split(new[] { divider }, StringSplitOptions.RemoveEmptyEntries);
            var count = keyArray.Length;

            if (count == 0)
            {
                throw new ArgumentException("inputKey is not in legal format GO://bucket/obj");
            }
            if (count == 1)
            {
                // we have a bucket name with a GO:// and nothing else
                outputBucketName = keyArray[0];
                outputObjectName = string.Empty;
                return;
            }

            // we have a bucket and object names
            outputBucketName = keyArray[0];
            var objectNameIndex = (keyArray[0].Length + 1);
            outputObjectName = objectString.Substring(objectNameIndex, objectString.Length - objectNameIndex);
        }

        /// <summary>
        /// Null or empty input is returned as is. "\\share\dir" becomes "share/dir/": dividers
        /// become '/', one leading "//" is dropped, and a trailing '/' is ensured.
        /// </summary>
        public static string ToGooglePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            var rtn = path;
            rtn = rtn.Replace(@"\", "/");
            rtn = rtn.StartsWith(@"//") ? rtn.Substring(2, rtn.Length - 2) : rtn; //\\network-shared
            rtn = rtn.EndsWith(@"/") ? rtn : rtn + @"/";
            return rtn;
        }
     
        /// <summary>
        /// This is the same as ToGooglePath but adds no trailing '/'.
        /// </summary>
        public static string ToGoogleFile(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            var rtn = path;
            rtn = rtn.Replace(@"\", "/");
            rtn = rtn.StartsWith(@"//") ? rtn.Substring(2, rtn.Length - 2) : rtn; //\\network-shared
            return rtn;
        }

        internal static string ToWinRelativePath(CloudBlockBlob blockBlob)
        {
            var rtn = blockBlob.Name;
            rtn = rtn.Replace(@"/", @"\");
            rtn = rtn.StartsWith(@"\") ? rtn.Substring(1, rtn.Length - 1) : rtn;
            return rtn;
        }
       
        internal static string ToWinRelativePath(CloudBlobDirectory blobDirectory)
        {
            // Removing the container URI leaves the directory's path inside the container.
            return ToWinRelativePath(blobDirectory.Uri.ToString().Replace(blobDirectory.Container.Uri.AbsoluteUri, ""));
        }

        /// <summary>
        /// Example: "/a/b/" becomes "a\b". Only one leading and one trailing divider are removed.
        /// </summary>
        public static string ToWinRelativePath(string path)
        {
            var rtn = path;
            rtn = rtn.Replace(@"/", @"\");
            rtn = rtn.StartsWith(@"\") ? rtn.Substring(1, rtn.Length - 1) : rtn;
            rtn = rtn.EndsWith(@"\") ? rtn.Substring(0, rtn.Length - 1) : rtn;
            return rtn;
        }

        /// <summary>
        /// Comparisons here are case-sensitive.
        /// </summary>
        public static IEnumerable<string> WildCardMatch(string searchPattern, IEnumerable<string> inQuery)
        {
            // Every '*' is removed, so "*a*b*" matches items containing "ab".
            var strippedSearchPattern = searchPattern.Replace("*", "");
            // This must come before the starts-and-ends check. Otherwise "*.*" would match only
            // items containing ".".
            if (searchPattern == "*" || searchPattern == "*.*")  // C#, or *.* or DOS
            {
                return inQuery;
            }

            if (searchPattern.StartsWith("*") && searchPattern.EndsWith("*"))
            {
                // *two**  // contains two
                return inQuery.Where(x => x.Contains(strippedSearchPattern));
            }

            if (searchPattern.StartsWith("*"))
            {
                //*two.txt   //ends with two.txt
                return inQuery.Where(x => x.EndsWith(strippedSearchPattern));
            }

            if (searchPattern.EndsWith("*"))
            {
                //two*   //file name starts with two
                return inQuery.Where(x => (Path.GetFileName(x.Replace("\\", "/")) ?? "").StartsWith(strippedSearchPattern));
            }

            if (!searchPattern.Contains("*"))
            {
                //no wild character, nothing is returned
                return new string[0];
            }

            // a wild character only in the middle, e.g. two*three: the file name matches the whole pattern
            return inQuery.Where(x => Regex.IsMatch(Path.GetFileName(x.Replace("\\", "/")), S3Util.WildcardToRegex(searchPattern)));
        }

        public static string WinPathToGooglePath(string winPath, string initialPath)
        {
            ParseKey(initialPath, out var identifier, out string bucket, out var _);
            string rtn = ToKey(identifier, bucket, winPath);
            if (initialPath.StartsWith(GoogleIdentifierV2a, StringComparison.OrdinalIgnoreCase))
            {
                rtn = rtn.Replace(@"\", @"/");
            }
            else if (initialPath.StartsWith(GoogleIdentifierV2b, StringComparison.OrdinalIgnoreCase))
            {
                rtn = rtn.Replace(@"/", @"\");
            }
            else if (initialPath.StartsWith(GoogleIdentifierV2c, StringComparison.OrdinalIgnoreCase))
            {
                rtn = rtn.Replace(@"\", @"/");
            }
            else if (initialPath.StartsWith(GoogleIdentifierV2d, StringComparison.OrdinalIgnoreCase))
            {
                rtn = rtn.Replace(@"/", @"\");
            }
            else if (initialPath.Contains(@"\"))
            {
                rtn = rtn.Replace(@"/", @"\");
            }
            else if (initialPath.Contains(@"/"))
            {
                rtn = rtn.Replace(@"\", @"/");
            }
            // Only a leading backslash is removed; a leading '/' stays.
            if (rtn.StartsWith(@"\"))
            {
                rtn = rtn.Substring(1, rtn.Length - 1);
            }
            if (rtn.EndsWith(@"\"))
            {
                rtn = rtn.Substring(0, rtn.Length - 1);
            }
            if (rtn.EndsWith(@"/"))
            {
                rtn = rtn.Substring(0, rtn.Length - 1);
            }
            return rtn;
        }

        public static string ToSameAsInitialPath(string winPath, string initialPath)
        {
            ParseKey(initialPath, out var identifier, out string bucket, out var _);
            string rtn = ToKey(identifier, bucket, winPath);

            if (initialPath.Contains(@"\"))
            {
                rtn = rtn.Replace(@"/", @"\");
            }
            else if (initialPath.Contains(@"/"))
            {
                rtn = rtn.Replace(@"\", @"/");
            }
            else
            {
                rtn = rtn.Replace(@"\", @"/");
            }

            // A leading divider can appear only when no identifier precedes it.
            if (rtn.StartsWith(@"\"))
            {
                rtn = rtn.Substring(1, rtn.Length - 1);
            }
            if (rtn.StartsWith(@"/"))
            {
                rtn = rtn.Substring(1, rtn.Length - 1);
            }
            if (rtn.EndsWith(@"\"))
            {
                rtn = rtn.Substring(0, rtn.Length - 1);
            }
            if (rtn.EndsWith(@"/"))
            {
                rtn = rtn.Substring(0, rtn.Length - 1);
            }

            return rtn;
        }
    }
}
