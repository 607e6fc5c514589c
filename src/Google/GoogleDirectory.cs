/*
 * Presents Google Cloud Storage as a directory tree, treating slash-separated object names as
 * folders, so it can list, test, create, delete and download directories. Each operation parses
 * the path into a bucket and an object key through GoogleUtil and uses the credential's default
 * bucket when the path names none. It then calls the StorageClient that Initialize built and wraps
 * any failure in GoogleApiException. A folder exists either as a zero-byte object whose name is
 * the folder key or only as a shared prefix of other object names. Download combines
 * GetDirectories and GetFiles and hands each file to GoogleFile.Download, so those listings define
 * what gets copied.
 */
using Google;
using Google.Api.Gax;
using Google.Apis.Storage.v1.Data;
using Google.Cloud.Storage.V1;
using garretec.cloud.io.Framework;
using Object = Google.Apis.Storage.v1.Data.Object;

namespace garretec.cloud.io.Google;

public class GoogleDirectory : IGoogleDirectory
{
    readonly ILog? _log;
    /// <summary>
    /// Stays null when the credential is empty or building the client failed. Every storage call
    /// dereferences it with the null-forgiving operator, so calling without a client throws a
    /// NullReferenceException, which the outer catch rewraps as GoogleApiException.
    /// </summary>
    StorageClient? _client;
    GoogleConfiguration _configuration;
    GoogleCredential _credential;
    /// <summary>
    /// Set only after a client is built successfully. An empty credential passed to a later
    /// Initialize returns early and leaves the previous default bucket in place.
    /// </summary>
    string? _defaultBucket;

    public GoogleDirectory(GoogleCredential credential, GoogleConfiguration configuration, ILog? log = null)
    {
        _credential = credential;
        _configuration = configuration;
        _log = log;
        // Initialize runs inside the constructor, so a credential JSON that cannot be parsed makes
        // construction itself throw GoogleApiException.
        Initialize(credential, configuration);
    }

    public void Credentials(GoogleCredential credential, GoogleConfiguration? configuration = null)
    {
        // A null configuration keeps the one currently held, so callers can swap only the
        // credential.
        Initialize(credential, configuration ?? _configuration);
    }

    internal void Initialize(GoogleCredential credential, GoogleConfiguration configuration)
    {
        _credential = credential;
        _configuration = configuration;

        // A null credential also ends here, through the null-conditional access, and leaves the
        // instance without a client.
        if (credential is NullGoogleCredential || string.IsNullOrEmpty(credential?.CredentialsJson))
        {
            _client = null;
            return;
        }

        try
        {
            var googleCredential = global::Google.Apis.Auth.OAuth2.GoogleCredential.FromJson(credential.CredentialsJson);
            // EmulatorOrProduction lets the Gax builder target a storage emulator when the
            // emulator environment variable is set and production otherwise.
            _client = new StorageClientBuilder { Credential = googleCredential, EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.Build();
            _defaultBucket = credential.DefaultBucket;
        }
        catch (Exception e)
        {
            // Clearing the client means a failed rebuild cannot keep using a client built from
            // earlier credentials.
            _client = null;
            throw new GoogleApiException(string.Empty, "exception", e);
        }
    }

    /// <summary>
    /// Unions the folder prefixes of every path, then removes duplicates and sorts them, because
    /// sibling objects repeat the same parent folders.
    /// </summary>
    internal static string[] GetSubFoldersUpTo(string initialPath, List<string> paths)
    {
        var subFolders = new List<string>();
        foreach (var path in paths) subFolders.AddRange(GetSubFoldersUpTo(initialPath, path));

        return subFolders.Distinct().OrderBy(x => x).ToArray();
    }

    internal static string[] GetSubFoldersUpTo(string initialPath, string path)
    {
        var subFolders = new List<string>();

        // Example: initialPath "a/" and path "a/b/c.txt" give "b/c.txt", split into ["b","c.txt"],
        // so the loop yields only "a/b/". Path "a/b/c/" splits into ["b","c",""] and yields "a/b/"
        // and "a/b/c/". The last piece, a file name or the empty tail after a trailing slash,
        // never becomes a folder.
        var pieces = (string.IsNullOrEmpty(initialPath) || initialPath.Length > path.Length
            ? path
            : path.Substring(initialPath.Length)).Split('/');
        for (var i = 0; i < pieces.Length - 1; i++)
        {
            var subFolder = initialPath;
            for (var j = 0; j < i + 1; j++) subFolder += pieces[j] + "/";
            subFolders.Add(subFolder);
        }

        return subFolders.ToArray();
    }

    /// <summary>
    ///     Downloads a directory from the passed bucket and clones it to the local drive.
    /// </summary>
    /// <param name="sourcePath">Path of the source files and directories in the bucket.</param>
    /// <param name="destPath">Path of the destination files and directories on the local drive.</param>
    public virtual void Download(string sourcePath, string destPath)
    {
        if (!Directory.Exists(destPath)) Directory.CreateDirectory(destPath);
        // The absolute destination is computed once so each mapped entry can be checked for
        // containment against it.
        var destFullPath = Path.GetFullPath(destPath);

        var directories = GetDirectories(sourcePath, "*", SearchOption.AllDirectories);
        foreach (var directory in directories)
        {
            // Swaps the bucket prefix for the local root. Entries that would resolve outside the
            // destination, for example through ".." segments in object names, are skipped rather
            // than created.
            var path = directory.ReplaceFirstOccurrence(sourcePath, destPath);
            if (!IsWithinDirectory(destFullPath, path)) continue;
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        }

        var files = GetFiles(sourcePath, "*", SearchOption.AllDirectories);
        foreach (var file in files)
        {
            // Unlike directory paths, file paths also get their separators converted to the local
            // form before the containment check and the download.
            var path = file.ReplaceFirstOccurrence(sourcePath, destPath).Replace('/', Path.DirectorySeparatorChar);
            if (!IsWithinDirectory(destFullPath, path)) continue;
            // The true argument is passed for every file, so existing local files are handled
            // identically each time.
            GoogleFile.Download(file, path, true, _log, _defaultBucket, _client);
        }
    }

    private static bool IsWithinDirectory(string baseFullPath, string path)
    {
        // A rooted relative result means the path is on a different root. A result of ".." or one
        // starting with ".." plus a separator means it climbs out of the base. Example: base
        // /tmp/out and path /tmp/out/../x give "../x", which returns false.
        var relative = Path.GetRelativePath(baseFullPath, Path.GetFullPath(path));
        if (Path.IsPathRooted(relative)) return false;
        return relative != ".."
               && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
               && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    ///     Creates a new directory at particular path.
    /// </summary>
    /// <param name="path">Path of the new directory.</param>
    public virtual void CreateDirectory(string path)
    {
        try
        {
            GoogleUtil.Log(_log, "GoogleDirectory.CreateDirectory", false, [path]);

            GoogleUtil.ParseKey(path, out var _, out var bucketName, out var fullObjectKey);
            var googlePath = GoogleUtil.ToGooglePath(fullObjectKey);
            bucketName = string.IsNullOrEmpty(bucketName) ? _defaultBucket : bucketName;

            // An empty key addresses the bucket root, so nothing is uploaded.
            if (string.IsNullOrEmpty(googlePath)) return;

            try
            {
                // Folders are represented as a zero-byte object named by the folder key, uploaded
                // with a null content type.
                _client!.UploadObject(bucketName, googlePath, null, new MemoryStream());
            }
            catch (ArgumentException argex)
            {
                // The outer catch wraps this again, so callers receive a GoogleApiException whose
                // inner exception is another GoogleApiException.
                throw new GoogleApiException(string.Empty, "argexception", argex);
            }
        }
        catch (Exception e)
        {
            throw new GoogleApiException(string.Empty, "exception", e);
        }
    }

    public void Delete(string path)
    {
        Delete(path, false);
    }

    /// <summary>
    ///     Deletes a directory.
    /// </summary>
    /// <param name="path">Path of the directory that will be deleted.</param>
    public virtual void Delete(string path, bool recursive)
    {
        string bucketName;
        try
        {
            GoogleUtil.Log(_log, "GoogleDirectory.Delete", false, [path, recursive]);

            GoogleUtil.ParseKey(path, out _, out bucketName, out var fullObjectKey);
            var googlePath = GoogleUtil.ToGooglePath(fullObjectKey);
            bucketName = string.IsNullOrEmpty(bucketName) ? _defaultBucket : bucketName;

            // A non-recursive delete proceeds only when the folder has no direct subfolders and no
            // direct files. Otherwise it returns silently without deleting anything and without
            // throwing.
            if (!recursive)
            {
                var directories = GetDirectories(path);
                var files = GetFiles(path);
                if (directories.Length > 0 || files.Length > 0) return;
            }

            PagedEnumerable<Objects, Object>? objects;
            try
            {
                objects = _client!.ListObjects(bucketName, googlePath);
            }
            catch (ArgumentException argex)
            {
                throw new GoogleApiException(string.Empty, "argexception", argex);
            }
            // ToList reads every listed page before deletion starts. Each object under the prefix,
            // including the folder's own placeholder, is then deleted one call at a time.
            objects!.ToList().ForEach(x => _client.DeleteObject(bucketName, x.Name));
        }
        catch (Exception e)
        {
            throw new GoogleApiException(string.Empty, "exception", e);
        }
    }

    /// <summary>
    ///     Determines whether a given directory exists.
    /// </summary>
    /// <param name="path">Path of the directory that will be tested.</param>
    public virtual bool Exists(string path)
    {
        try
        {
            // A null path is reported as missing and an empty path as the existing root, both
            // without contacting storage.
            if (path == null) return false;
            if (path == string.Empty) return true;

            GoogleUtil.Log(_log, "GoogleDirectory.Exists", true, [path]);

            GoogleUtil.ParseKey(path, out _, out var bucketName, out var fullObjectKey);
            var googlePath = GoogleUtil.ToGooglePath(fullObjectKey);
            bucketName = string.IsNullOrEmpty(bucketName) ? _defaultBucket : bucketName;

            PagedEnumerable<Objects, Object>? result;
            try
            {
                result = _client!.ListObjects(bucketName, googlePath);
            }
            catch (ArgumentException argex)
            {
                // A rejected bucket argument, such as a missing name when no default bucket is
                // set, means "does not exist" instead of an error. Other argument errors are
                // rethrown and wrapped by the outer catch.
                if (argex.ParamName == "bucket") return false;
                throw;
            }

            var objects = result!.ToList();

            // An empty key is the bucket root and counts as existing once the listing succeeds.
            // Otherwise any object with the prefix proves the folder exists, even without a
            // placeholder.
            return string.IsNullOrEmpty(googlePath) || objects.Count > 0;
        }
        catch (Exception e)
        {
            throw new GoogleApiException(string.Empty, "exception", e);
        }
    }

    /// <summary>
    ///     Returns the subdirectory names in a given directory that match the specified search pattern.
    /// </summary>
    /// <param name="path">Path of the directory being searched.</param>
    public string[] GetDirectories(string path)
    {
        return GetDirectories(path, "*", SearchOption.TopDirectoryOnly);
    }

    /// <summary>
    ///     Returns the subdirectory names in a given directory that match the specified search pattern.
    /// </summary>
    /// <param name="path">Path of the directory being searched.</param>
    /// <param name="searchPattern">The search string to match against directory names in path.</param>
    public string[] GetDirectories(string path, string searchPattern)
    {
        return GetDirectories(path, searchPattern, SearchOption.TopDirectoryOnly);
    }

    public virtual string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
    {
        try
        {
            // A null path yields null, not an empty array.
            if (path == null) return null!;

            GoogleUtil.Log(_log, "GoogleDirectory.GetDirectories", true, [path, searchPattern, searchOption]);

            GoogleUtil.ParseKey(path, out _, out var bucketName, out var fullObjectKey);
            var googlePath = GoogleUtil.ToGooglePath(fullObjectKey);
            bucketName = string.IsNullOrEmpty(bucketName) ? _defaultBucket : bucketName;

            PagedEnumerable<Objects, Object>? objects;
            try
            {
                objects = _client!.ListObjects(bucketName, googlePath);
            }
            catch (ArgumentException argex)
            {
                throw new GoogleApiException(string.Empty, "argexception", argex);
            }

            var paths = objects!.Select(x => x.Name).ToList();
            // Drops the folder's own placeholder object so the folder is not listed as its own
            // child.
            paths.Remove(googlePath);
            var subFolders = GetSubFoldersUpTo(googlePath, paths).ToList();

            if (searchOption == SearchOption.TopDirectoryOnly) // remove all the subfolders
            {
                // Example: googlePath "a/" has one slash, so pieceCount is 2. "a/b/" (two slashes)
                // is kept and "a/b/c/" (three) is dropped. At the root, pieceCount is 1 and only
                // first-level folders such as "b/" remain.
                var pieceCount = googlePath.Count(x => x == '/') + 1;
                subFolders = subFolders.Where(x => x.Count(y => y == '/') == pieceCount).ToList();
            }

            // remove last slash and relativize directory
            var winPaths = subFolders.Select(x => x.EndsWith("/") ? x.Substring(0, x.Length - 1) : x)
                .ToList().Select(GoogleUtil.ToWinRelativePath).ToList();

            // Matching runs on the relative names without a trailing slash, and matches are mapped
            // back to full paths based on the caller's original path.
            var result = GoogleUtil.WildCardMatch(searchPattern, winPaths).ToList();
            return result.Select(x => GoogleUtil.WinPathToGooglePath(x, path)).ToArray();
        }
        catch (Exception e)
        {
            throw new GoogleApiException(string.Empty, "exception", e);
        }
    }

    /// <summary>
    ///     Returns the names of files in a bucket sepecified directory.
    /// </summary>
    /// <param name="path">Path of the directory being searched.</param>
    public string[] GetFiles(string path)
    {
        return GetFiles(path, "*", SearchOption.TopDirectoryOnly);
    }

    /// <summary>
    ///     Returns the names of files in a bucket sepecified directory that match a specified search pattern.
    /// </summary>
    /// <param name="path">Path of the directory being searched.</param>
    /// <param name="searchPattern">The search string to match against directory names in path.</param>
    public string[] GetFiles(string path, string searchPattern)
    {
        return GetFiles(path, searchPattern, SearchOption.TopDirectoryOnly);
    }

    public virtual string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
    {
        try
        {
            if (path == null) return null!;

            GoogleUtil.Log(_log, "GoogleDirectory.GetFiles", true, [path, searchPattern, searchOption]);

            GoogleUtil.ParseKey(path, out _, out var bucketName, out var fullObjectKey);
            var googlePath = GoogleUtil.ToGooglePath(fullObjectKey);
            bucketName = string.IsNullOrEmpty(bucketName) ? _defaultBucket : bucketName;

            PagedEnumerable<Objects, Object>? objects;
            try
            {
                objects = _client!.ListObjects(bucketName, googlePath);
            }
            catch (ArgumentException argex)
            {
                throw new GoogleApiException(string.Empty, "argexception", argex);
            }

            // Names ending in "/" are folder placeholders, so they are excluded from the file
            // list.
            var winPaths = objects!.Where(x => !x.Name.EndsWith("/")).Select(x => x.Name).ToList().Select(GoogleUtil.ToWinRelativePath)
                .ToList();

            if (searchOption == SearchOption.TopDirectoryOnly)
            {
                // In the converted paths, top-level files have as many backslashes as googlePath
                // has slashes. With "a/", "a/f.txt" becomes "a\f.txt" (one) and is kept, while
                // "a/b/f.txt" (two) is dropped.
                var pieceCount = googlePath.Count(x => x == '/');
                winPaths = winPaths.Where(x => x.Count(y => y == '\\') == pieceCount).ToList();
            }

            var fileNames = GoogleUtil.WildCardMatch(searchPattern, winPaths).ToList();

            // relative to absolute
            var files = fileNames.Select(x => GoogleUtil.WinPathToGooglePath(x, path)).ToArray();
            return files;
        }
        catch (Exception e)
        {
            throw new GoogleApiException(string.Empty, "exception", e);
        }
    }

    // Not working
    public FileAttributes GetAttributes(string path)
    {
        throw new NotSupportedException();
    }

    // Not working
    public void SetAttributes(string path, FileAttributes fileAttributes)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    ///     Get bucket specified directory's information.
    /// </summary>
    /// <param name="path">Path of the directory being searched.</param>
    public virtual FsDirectoryInfo GetInfo(string path)
    {
        try
        {
            GoogleUtil.Log(_log, "GoogleDirectory.GetInfo", true, [path]);

            GoogleUtil.ParseKey(path, out _, out var bucketName, out var fullObjectKey);
            var googlePath = GoogleUtil.ToGooglePath(fullObjectKey);
            bucketName = string.IsNullOrEmpty(bucketName) ? _defaultBucket : bucketName;

            Object? obj;
            try
            {
                // Needs an actual object with this exact key. A folder that exists only as a
                // prefix has no such object, so the client's not-found error surfaces wrapped in
                // GoogleApiException.
                obj = _client!.GetObject(bucketName, googlePath);
            }
            catch (ArgumentException argex)
            {
                throw new GoogleApiException(string.Empty, "argexception", argex);
            }

            var info = new FsDirectoryInfo();
            // Uses the last update time, then the creation time, and only then the current local
            // time, converting the chosen value to UTC.
            info.CreationTimeUtc = obj!.Updated.GetValueOrDefault(obj.TimeCreated ?? DateTime.Now).ToUniversalTime();
            info.FullName = GoogleUtil.WinPathToGooglePath(GoogleUtil.ToWinRelativePath(obj.Name), path);
            return info;
        }
        catch (Exception e)
        {
            throw new GoogleApiException(string.Empty, "exception", e);
        }
    }

    /// <summary>
    ///     Get the region in which the bucket is located.
    /// </summary>
    /// <param name="bucketName">Bucket name</param>
    public string GetRegion(string bucketName)
    {
        GoogleUtil.Log(_log, "GoogleDirectory.GetRegion", true, [bucketName]);
        // Only logs and returns an empty string without contacting storage.
        return string.Empty;
    }

    /// <summary>
    ///     Returns the buckets available.
    /// </summary>
    public List<string> GetBuckets(string initialPath)
    {
        try
        {
            GoogleUtil.Log(_log, "GoogleDirectory.GetBuckets", true, []);

            PagedEnumerable<Buckets, Bucket>? result;
            try
            {
                // Lists the buckets of the project named in the parsed credential JSON and returns
                // their identifiers.
                result = _client!.ListBuckets(_credential.JsonCredentialObject!.project_id);
            }
            catch (ArgumentException argex)
            {
                throw new GoogleApiException(string.Empty, "argexception", argex);
            }

            return result!.Select(x => x.Id).ToList();
        }
        catch (Exception e)
        {
            throw new GoogleApiException(string.Empty, "exception", e);
        }
    }
}
