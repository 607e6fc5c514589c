using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Framework;
using Microsoft.Azure.Storage.Blob;

namespace garretec.cloud.io.Azure
{
    internal static class AzureUtil
    {
        #region Internal-members

        /// <summary>
        /// Prefix without its colon; ParseKeyV1 compares the first colon-separated part with it
        /// case-insensitively, and AzurePath.Parse reports it as the cloud name.
        /// </summary>
        internal static readonly string AzureIdentifierNoColon = "AZ";
        private static readonly string AzureIdentifierV1 = "az:";
        private static readonly string AzureIdentifierV2a = "AZ://";
        private static readonly string AzureIdentifierV2b = "az:\\\\";
        /// <summary>
        /// Guards both counters so each concurrent call increments and reads a consistent total.
        /// </summary>
        private static readonly object Locker = new object();
        private static int _gets;
        private static int _puts;
        #endregion
        
        #region Internal-methods

        #region Log

        /// <summary>
        /// Counts the call as a get or a put and logs e.g. "AzureFile.Exists(az:c:f), azure get
        /// total: 3"; with a null log nothing is counted.
        /// </summary>
        public static void Log(ILog log, string func, bool get, params object[] args)
        {
            if (log != null)
            {
                string str;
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
                    
                    str = $"{func}({(args == null ? "" : string.Join(",", args))}), azure {(get ? "get" : "put")} total: {(get ? _gets : _puts)}";
                }
            
                log.Debug(str);
            }
        }
        #endregion

        #region Key

        /// <summary>
        /// Both syntaxes are matched case-insensitively, and a null path is never Azure.
        /// </summary>
        public static bool IsAzure(string path)
        {
            return IsAzureV2(path) || IsAzureV1(path);
        }
        
        private static bool IsAzureV1(string path)
        {
            return path != null && path.StartsWith(AzureIdentifierV1, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsAzureV2(string path)
        {
            return path != null && (
                (path.StartsWith(AzureIdentifierV2a, StringComparison.OrdinalIgnoreCase)) ||
                (path.StartsWith(AzureIdentifierV2b, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The syntax follows the identifier: a newer-style identifier gives a separator-joined
        /// key, anything else, null included, the colon-joined form.
        /// </summary>
        public static string ToKey(string identifier, string containerName, string blobName)
        {
            if (IsAzureV2(identifier))
            {
                return ToKeyV2(identifier, containerName, blobName);
            }

            return ToKeyV1(identifier, containerName, blobName);
        }

        private static string ToKeyV1(string identifier, string containerName, string blobName)
        {
            string ret = null;
            if (identifier != null) ret = identifier;
            // Null parts are skipped, e.g. ("az:", "cont", "dir/f") gives "az:cont:dir/f", and a
            // null identifier gives "cont:dir/f".
            if (containerName != null) ret += containerName + ":";
            if (blobName != null) ret += blobName;
            return ret;
        }
        
        private static string ToKeyV2(string identifier, string containerName, string blobName)
        {
            if (string.IsNullOrEmpty(identifier)) throw new ArgumentException("identifier cannot be null or empty");
            if (string.IsNullOrEmpty(containerName)) throw new ArgumentException("containerName cannot be null or empty");
            var delimiter = blobName != null && blobName.Contains("\\") ? "\\" : "/"; 

            string ret = null;
            if (!string.IsNullOrEmpty(identifier)) ret = identifier;
            if (!string.IsNullOrEmpty(containerName)) ret += containerName;
            if (!string.IsNullOrEmpty(blobName)) ret += (string.IsNullOrEmpty(ret) ? "" : delimiter) + blobName;

            return ret;
        }

        public static void ParseKey(string inputKey, out string outputIdentifier, out string outputContainerName, out string outputBlobName)
        {
            if (IsAzureV2(inputKey))
            {
                ParseKeyV2(inputKey, out outputIdentifier, out outputContainerName, out outputBlobName);
            }
            else
            {
                ParseKeyV1(inputKey, out outputIdentifier, out outputContainerName, out outputBlobName);
            }
        }

        /// <summary>
        /// Splits on colons and decides by the part count: "az:file" has no container,
        /// "az:cont:dir/f" has all three parts, and with more parts everything after the container
        /// stays in the blob. Input whose first part is not "az" is kept whole as the blob name.
        /// </summary>
        private static void ParseKeyV1(string inputKey, out string outputIdentifier, out string outputContainerName, out string outputBlobName)
        {
            outputIdentifier = null;
            outputContainerName = null;
            outputBlobName = null;

            if (inputKey == null) return;
            // An empty key yields an empty blob name, unlike null, which leaves all three outputs
            // null.
            if (inputKey == string.Empty)
            {
                outputBlobName = string.Empty;
                return;
            }

            var elements = inputKey.Split(':'); 
            
            if (elements.Length == 0) return;
            if (elements.Length == 1)
            {
                outputBlobName = elements[0];
                return;
            }

            if (elements.Length == 2)
            {
                if (elements[0].Equals(AzureIdentifierNoColon, StringComparison.OrdinalIgnoreCase))
                {
                    outputIdentifier = elements[0] + ":";
                    outputBlobName = elements[1];
                    return;
                }

                outputBlobName = inputKey;
                return;
            }

            if (elements.Length == 3)
            {
                if (elements[0].Equals(AzureIdentifierNoColon, StringComparison.OrdinalIgnoreCase))
                {
                    // A one-letter second part is read as a drive letter, so "az:c:\dir\f" gives
                    // blob "c:\dir\f" and no container.
                    if (elements[1].Length == 1)
                    {
                        outputIdentifier = elements[0] + ":";
                        var startContainer = elements[0].Length + 1;
                        outputBlobName = inputKey.Substring(startContainer, inputKey.Length - startContainer);
                        return;
                    }
                    
                    outputIdentifier = elements[0] + ":";
                    outputContainerName = elements[1];
                    outputBlobName = elements[2];
                    return;
                }

                outputBlobName = inputKey;
                return;
            }

            if (elements.Length > 3)
            {
                if (elements[0].Equals(AzureIdentifierNoColon, StringComparison.OrdinalIgnoreCase))
                {
                    if (elements[1].Length == 1)
                    {
                        outputIdentifier = elements[0] + ":";
                        var startContainer = elements[0].Length + 1;
                        outputBlobName = inputKey.Substring(startContainer, inputKey.Length - startContainer);
                        return;
                    }
                    
                    outputIdentifier = elements[0] + ":";
                    outputContainerName = elements[1];
                    // Skips the identifier, the container and both colons; for "az:cont:a:b" that
                    // is 2+1+4+1 = 8, leaving blob "a:b".
                    var startBlob = elements[0].Length + 1 + elements[1].Length + 1; 
                    outputBlobName = inputKey.Substring(startBlob, inputKey.Length - startBlob);
                    return;
                }

                outputBlobName = inputKey;
                return;
            }
        }

        private static void ParseKeyV2(string inputKey, out string outputIdentifier, out string outputContainerName, out string outputBlobName)
        {
            outputIdentifier = null;
            outputContainerName = null;
            outputBlobName = null;
            
            if (string.IsNullOrEmpty(inputKey)) throw new ArgumentException("inputKey cannot be null or empty");
            if (!IsAzureV2(inputKey)) throw new ArgumentException("inputKey does not include azure identifier " + AzureIdentifierV2a);

            outputIdentifier = inputKey.Substring(0, 5);

            var str = inputKey.Substring(5, inputKey.Length - 5);
            // Any backslash in the rest of the key makes backslash the separator; otherwise slash
            // is used.
            var delim = str.Contains("\\") ? "\\" : "/";
            var elements = str.Split(new []{delim}, StringSplitOptions.RemoveEmptyEntries);  
            if (elements.Length == 0)
            {
                throw new ArgumentException("inputKey is not in legal format AZ://container/folder");
            }

            if (elements.Length == 1)
            {
                outputContainerName = elements[0];
                outputBlobName = string.Empty;
                return;
            }

            outputContainerName = elements[0];
            var startIndex = elements[0].Length + 1; 
            outputBlobName = str.Substring(startIndex, str.Length - startIndex);
        }
        #endregion

        #region Path

        /// <summary>
        /// Turns a relative path into a directory prefix: backslashes become slashes, a leading
        /// "//" is dropped and a trailing slash is ensured, e.g. "dir\sub" becomes "dir/sub/".
        /// </summary>
        public static string ToAzurePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;

            var ret = path;
            ret = ret.Replace("\\", "/");  // \dir\file.txt --> //dir/file.txt
            ret = ret.StartsWith("//") ? ret.Substring(2, ret.Length - 2) : ret;  // //dir/file.txt --> dir/file.txt
            ret = ret.EndsWith("/") ? ret : ret + "/"; // dir/file.txt --> dir/file.txt/

            return ret;
        }
         
        /// <summary>
        /// Same conversion as ToAzurePath but without the trailing slash, so the result names a
        /// blob rather than a prefix.
        /// </summary>
        public static string ToAzureFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;

            var ret = path;
            ret = ret.Replace("\\", "/");  // \dir\file.txt --> //dir/file.txt
            ret = ret.StartsWith("//") ? ret.Substring(2, ret.Length - 2) : ret;  // //dir/file.txt --> dir/file.txt

            return ret;
        }
        
        internal static string ToWinRelativePath(CloudBlockBlob blockBlob)
        {
            var ret = blockBlob.Name;
            ret = ret.Replace("/", "\\");
            ret = ret.StartsWith("\\") ? ret.Substring(1, ret.Length - 1) : ret;
            return ret;
        }

        internal static string ToWinRelativePath(CloudBlobDirectory blobDirectory)
        {
            // The container's absolute URI is cut from the directory URI, leaving the directory's
            // path inside the container, which is then converted.
            return ToWinRelativePath(blobDirectory.Uri.ToString().Replace(blobDirectory.Container.Uri.AbsoluteUri, ""));
        }

        /// <summary>
        /// Slashes become backslashes and one leading and one trailing backslash are removed, e.g.
        /// "/dir/sub/" becomes "dir\sub".
        /// </summary>
        public static string ToWinRelativePath(string path)
        {
            var ret = path;
            ret = ret.Replace("/", "\\");
            ret = ret.StartsWith("\\") ? ret.Substring(1, ret.Length - 1) : ret;
            ret = ret.EndsWith("\\") ? ret.Substring(0, ret.Length - 1) : ret;
            return ret;
        }
        
        /// <summary>
        /// Handles a few pattern shapes: "*" and "*.*" keep all, "*x*" keeps names containing x,
        /// "*x" keeps names ending in x, "x*" keeps names whose file name starts with x. A pattern
        /// without a star keeps nothing, and any other, such as "a*b", goes through
        /// S3Util.WildcardToRegex and is matched against the file name.
        /// </summary>
        public static IEnumerable<string> WildCardMatch(string searchPattern, IEnumerable<string> inQuery)
        {
            var strippedSearchPattern = searchPattern.Replace("*", "");
            IEnumerable<string> ret;
            
            if ((searchPattern == "*") || (searchPattern == "*.*"))
            {
                ret = inQuery;
            }
            else if (searchPattern.StartsWith("*") && searchPattern.EndsWith("*"))
            {
                ret = inQuery.Where(x => x.Contains(strippedSearchPattern));
            }
            else if (searchPattern.StartsWith("*"))
            {
                ret = inQuery.Where(x => x.EndsWith(strippedSearchPattern));
            }
            else if (searchPattern.EndsWith("*"))
            {
                ret = inQuery.Where(x => (Path.GetFileName(x.Replace("\\", "/")) ?? "").StartsWith(strippedSearchPattern));
            }
            else if (!searchPattern.Contains("*"))
            {
                ret = Array.Empty<string>();
            }
            else
            {
                ret = inQuery.Where(x => Regex.IsMatch(Path.GetFileName(x.Replace("\\", "/")), S3Util.WildcardToRegex(searchPattern)));
            }

            return ret;
        }
        
        public static string WinPathToAzurePath(string winPath, string initialPath)
        {
            ParseKey(initialPath, out var identifier, out var containerName, out _);
            string ret = ToKey(identifier, containerName, winPath);

            if (initialPath.StartsWith(AzureIdentifierV2a, StringComparison.OrdinalIgnoreCase))
            {
                ret = ret.Replace("\\", "/");
            }
            else if (initialPath.StartsWith(AzureIdentifierV2b, StringComparison.OrdinalIgnoreCase))
            {
                ret = ret.Replace("/", "\\");
            }
            else if (initialPath.Contains("\\"))
            {
                ret = ret.Replace("/", "\\");
            }
            else if (initialPath.Contains("/"))
            {
                ret = ret.Replace("\\", "/");
            }

            ret = ret.StartsWith("\\") ? ret.Substring(1, ret.Length - 1) : ret;
            ret = ret.EndsWith("\\") ? ret.Substring(0, ret.Length - 1) : ret;
            
            return ret;
        }

        /// <summary>
        /// Like WinPathToAzurePath, but the separator follows whichever of backslash or slash
        /// initialPath contains, slash by default, and one slash or backslash is trimmed at each
        /// end.
        /// </summary>
        public static string ToSameAsInitialPath(string winPath, string initialPath)
        {
            ParseKey(initialPath, out var identifier, out var containerName, out _);
            string ret = ToKey(identifier, containerName, winPath);

            if (initialPath.Contains("\\"))
            {
                ret = ret.Replace("/", "\\");
            }
            else if (initialPath.Contains("/"))
            {
                ret = ret.Replace("\\", "/");
            }
            else // Default to Azure format (/)
            {
                ret = ret.Replace("\\", "/");
            }
            
            ret = ret.StartsWith("\\") ? ret.Substring(1, ret.Length - 1) : ret;
            ret = ret.StartsWith("/") ? ret.Substring(1, ret.Length - 1) : ret;
            ret = ret.EndsWith("\\") ? ret.Substring(0, ret.Length - 1) : ret;
            ret = ret.EndsWith("/") ? ret.Substring(0, ret.Length - 1) : ret;
            
            return ret;
        }

        #endregion

        #region Sas

        /// <summary>
        /// Build the SAS uri for the specific container (and optionally key).
        /// Input SAS uri needs to have a 'restype=container&comp=list' part. Typically this is true when you
        /// get the container SAS uri from the portal.
        /// Using azcopy to generate the SAS uri, finding the 'restype=container&comp=list' part may require
        /// using verbose logging level for output when you generate the uri.
        /// </summary>
        public static string SasUri(string initialSasUri, string container, string key, ILog log)
        {
            //  start of the uri 
            //
            //  schema  : http or https
            //  account : storage account name
            //  service : blob.core.windows.net
            //
            //             --------------------------    ---       and        ------------------------------------------
            //  schema://  accountname . service . net  / container . SignedPortion = sastoken
            //
            //  https://<account>.blob.core.windows.net/container?              restype=container&comp=list&SignedPortion=sastoken
            //  https://<account>.blob.core.windows.net/container/allowed/word?              SignedPortion=sastoken
            
            if (string.IsNullOrEmpty(initialSasUri)) return initialSasUri;
            if (string.IsNullOrEmpty(container)) return initialSasUri;

            // The URI must split on "?" into exactly two non-empty parts: the base, to which the
            // container is appended directly, and the token.
            var split = initialSasUri.Split(new[] {"?"}, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length != 2) throw new ArgumentException("unexpected initialSasUri " + initialSasUri.MaskSasUri()); 
            
            // Without a key, base "<base>/" and container "c" give
            // "<base>/c?restype=container&comp=list&<token>"; with key "k" they give
            // "<base>/c/k?<token>".
            var usedSasUri = string.IsNullOrEmpty(key)
                ? split[0] + container + "?restype=container&comp=list&" + split[1]
                : $"{split[0]}{container}/{key}?{split[1]}";  
            
            // Both URIs are logged only in masked form.
            log?.Debug("using initialSasUri=" + initialSasUri.MaskSasUri());
            log?.Debug("using usedSasUri=" + usedSasUri.MaskSasUri());
            
            return usedSasUri;
        }
        #endregion

        #endregion
    }
}
