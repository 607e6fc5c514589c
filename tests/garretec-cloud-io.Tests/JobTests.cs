/*
 * Defines every File and Directory job test once. Each test drives Program.Main through Cli with
 * the subclass's credential switches appended. Each test instance gets a fresh GUID-named Folder
 * under Root and a new local temp directory, so tests do not see each other's files. Subclasses
 * supply the root, credentials, expected region and bucket, cloud prefix and a directly built file
 * system. Write creates files through the WriteText job itself, so most tests also depend on that
 * job working.
 */
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Google;
using Xunit;

namespace garretec.cloud.io.Tests;

/// <summary>
/// Every File and Directory job, run through Program.Main on one place: a subclass names the place
/// (a local folder, a bucket or a container on a stand-in) and the credential switches it needs.
/// </summary>
public abstract class JobTests
{
    static JobTests()
    {
        // GetInfo prints UTC on any machine: run the jobs where local time is not UTC
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        // Drops the cached local zone so TimeZoneInfo.Local reflects the new TZ value.
        TimeZoneInfo.ClearCachedData();
    }

    protected JobTests(string root)
    {
        Root = root;
        // xUnit creates a new instance for each test, so each test gets its own folder; the "N"
        // format gives 32 hex digits with no hyphens.
        Folder = root + "/" + Guid.NewGuid().ToString("N");
    }

    protected string Root { get; }
    protected string Folder { get; }
    /// <summary>
    /// A new local temp directory per test, used as the download target and the upload source.
    /// </summary>
    protected string Local { get; } = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// These defaults fit a local-folder place: no credentials, an empty region, no bucket and no
    /// cloud prefix.
    /// </summary>
    protected virtual string[] Credentials => [];
    protected virtual string Region => "";
    protected virtual string Bucket => null;
    protected abstract IFileSystem FileSystem();
    protected virtual string Cloud => null;

    /// <summary>
    /// The credential switches follow the job's own arguments, and console input is empty.
    /// </summary>
    protected (int Code, string Out, string Err) Run(params string[] args) => Cli.Run("", [.. args, .. Credentials]);

    /// <summary>Runs a job from the given working directory, for jobs given relative paths.</summary>
    protected (int Code, string Out, string Err) RunIn(string directory, params string[] args)
    {
        var current = Environment.CurrentDirectory;
        // Relative paths in the job resolve against this directory; the previous directory is
        // restored even if the job throws.
        Environment.CurrentDirectory = directory;
        try
        {
            return Run(args);
        }
        finally
        {
            Environment.CurrentDirectory = current;
        }
    }

    protected string Write(string name, string text)
    {
        var path = Folder + "/" + name;
        var (code, _, err) = Run("File", "WriteText", "/File", path, "/Contents", text);
        // Uses the job's error output as the assertion message when the write fails.
        Assert.True(code == 0, err);
        return path;
    }

    private string[] Out(params string[] args)
    {
        var (code, output, err) = Run(args);
        Assert.True(code == 0, err);
        return Cli.Lines(output);
    }

    [Fact]
    public void FileWriteTextThenReadText()
    {
        var path = Write("d/a.txt", "hi é");

        Assert.Equal("hi é", Run("File", "ReadText", "/File", path).Out);
        // ReadBytes prints the stored bytes as Base64; here they are the UTF-8 form, in which é
        // takes two bytes.
        Assert.Equal("aGkgw6k=", Run("File", "ReadBytes", "/File", path).Out);
    }

    [Fact]
    public void FileWriteTextAndReadTextWithEncoding()
    {
        var path = Folder + "/latin.txt";
        // In ISO-8859-1, é is one byte, so the stored bytes differ from the UTF-8 case above, and
        // reading back needs the same /Encoding.
        Run("File", "WriteText", "/File", path, "/Contents", "é", "/Encoding", "iso-8859-1");

        Assert.Equal("6Q==", Run("File", "ReadBytes", "/File", path).Out);
        Assert.Equal("é", Run("File", "ReadText", "/File", path, "/Encoding", "iso-8859-1").Out);
    }

    [Fact]
    public void FileWriteBytesThenReadBytes()
    {
        var path = Folder + "/b.bin";
        // WriteBytes takes its /Contents as Base64, and ReadBytes prints the same Base64 back.
        Assert.Equal(0, Run("File", "WriteBytes", "/File", path, "/Contents", "AAEC/w==").Code);

        Assert.Equal("AAEC/w==", Run("File", "ReadBytes", "/File", path).Out);
    }

    [Fact]
    public void FileExists()
    {
        var path = Write("e.txt", "x");

        // Exists also reports through the exit code: 1 with True and 0 with False.
        Assert.Equal((1, "True"), (Run("File", "Exists", "/File", path) is var r ? (r.Code, r.Out) : default));
        Assert.Equal((0, "False"), (Run("File", "Exists", "/File", Folder + "/missing.txt") is var m ? (m.Code, m.Out) : default));
    }

    [Fact]
    public void FileDelete()
    {
        var path = Write("gone.txt", "x");

        Assert.Equal(0, Run("File", "Delete", "/File", path).Code);
        Assert.Equal("False", Run("File", "Exists", "/File", path).Out);
    }

    [Fact]
    public void FileGetInfo()
    {
        var path = Write("d/info.txt", "12345");

        var lines = Out("File", "GetInfo", "/File", path);

        // The printed time must parse to a value between one hour before and one minute after UTC
        // now. With Tokyo set as the local zone above, a time printed as local would be nine hours
        // ahead and fail the upper bound.
        Assert.InRange(DateTime.Parse(lines[0]), DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddMinutes(1));
        // The remaining lines are the full path and the length, which is 5 for "12345".
        Assert.Equal([path, "5"], lines[1..]);
    }

    [Fact]
    public void FileCopyHonoursOverwrite()
    {
        var source = Write("c/src.txt", "copied");
        var dest = Folder + "/c/dest.txt";

        Assert.Equal(0, Run("File", "Copy", "/Source", source, "/Destination", dest).Code);
        Assert.Equal("copied", Run("File", "ReadText", "/File", dest).Out);

        Write("c/src.txt", "again");
        // Without /Overwrite, copying onto an existing file fails with -1 and the destination
        // keeps its old text.
        Assert.Equal(-1, Run("File", "Copy", "/Source", source, "/Destination", dest).Code);
        Assert.Equal("copied", Run("File", "ReadText", "/File", dest).Out);
        Assert.Equal(0, Run("File", "Copy", "/Source", source, "/Destination", dest, "/Overwrite").Code);
        Assert.Equal("again", Run("File", "ReadText", "/File", dest).Out);
    }

    [Fact]
    public void FileDownloadHonoursOverwrite()
    {
        var source = Write("down.txt", "first");
        var dest = Path.Combine(Local, "sub", "down.txt");

        // A missing source fails with -1 and creates no local file.
        Assert.Equal(-1, Run("File", "Download", "/Source", Folder + "/missing.txt", "/Destination", dest).Code);
        Assert.False(File.Exists(dest));
        Assert.Equal(0, Run("File", "Download", "/Source", source, "/Destination", dest).Code);
        Assert.Equal("first", File.ReadAllText(dest));

        Write("down.txt", "second");
        Assert.Equal(-1, Run("File", "Download", "/Source", source, "/Destination", dest).Code);
        Assert.Equal("first", File.ReadAllText(dest));
        Assert.Equal(0, Run("File", "Download", "/Source", source, "/Destination", dest, "/Overwrite").Code);
        Assert.Equal("second", File.ReadAllText(dest));

        // A bare relative destination is written into the working directory that RunIn sets.
        Assert.Equal(0, RunIn(Local, "File", "Download", "/Source", source, "/Destination", "bare.txt").Code);
        Assert.Equal("second", File.ReadAllText(Path.Combine(Local, "bare.txt")));
    }

    [Fact]
    public void FileUploadHonoursOverwrite()
    {
        var source = Path.Combine(Local, "up.txt");
        File.WriteAllText(source, "uploaded");
        var dest = Folder + "/u/up.txt";

        Assert.Equal(0, Run("File", "Upload", "/Source", source, "/Destination", dest).Code);
        Assert.Equal("uploaded", Run("File", "ReadText", "/File", dest).Out);

        File.WriteAllText(source, "again");
        Assert.Equal(-1, Run("File", "Upload", "/Source", source, "/Destination", dest).Code);
        Assert.Equal("uploaded", Run("File", "ReadText", "/File", dest).Out);
        Assert.Equal(0, Run("File", "Upload", "/Source", source, "/Destination", dest, "/Overwrite").Code);
        Assert.Equal("again", Run("File", "ReadText", "/File", dest).Out);
    }

    [Fact]
    public void DirectoryCreateThenExists()
    {
        Assert.Equal("False", Run("Directory", "Exists", "/Folder", Folder + "/made").Out);

        Assert.Equal(0, Run("Directory", "Create", "/Folder", Folder + "/made").Code);

        Assert.Equal((1, "True"), (Run("Directory", "Exists", "/Folder", Folder + "/made") is var r ? (r.Code, r.Out) : default));
    }

    [Fact]
    public void DirectoryDelete()
    {
        Run("Directory", "Create", "/Folder", Folder + "/empty");
        Write("full/a.txt", "x");

        Assert.Equal(0, Run("Directory", "Delete", "/Folder", Folder + "/empty").Code);
        Assert.Equal("False", Run("Directory", "Exists", "/Folder", Folder + "/empty").Out);

        // A non-recursive delete of a folder that holds a file leaves the folder in place; its
        // exit code is not checked.
        Run("Directory", "Delete", "/Folder", Folder + "/full");
        Assert.Equal("True", Run("Directory", "Exists", "/Folder", Folder + "/full").Out);

        Assert.Equal(0, Run("Directory", "Delete", "/Folder", Folder + "/full", "/Recursive").Code);
        Assert.Equal("False", Run("Directory", "Exists", "/Folder", Folder + "/full").Out);
    }

    [Fact]
    public void DirectoryDownload()
    {
        Run("Directory", "Create", "/Folder", Folder);
        Write("a.txt", "top");
        Write("dir/sub/b.txt", "deep");

        // The download recreates the nested dir/sub folders under Local.
        Assert.Equal(0, Run("Directory", "Download", "/Source", Folder, "/Destination", Local).Code);

        Assert.Equal("top", File.ReadAllText(Path.Combine(Local, "a.txt")));
        Assert.Equal("deep", File.ReadAllText(Path.Combine(Local, "dir", "sub", "b.txt")));
    }

    [Fact]
    public void DirectoryGetInfo()
    {
        Run("Directory", "Create", "/Folder", Folder + "/i");
        Write("i/a.txt", "x");

        var lines = Out("Directory", "GetInfo", "/Folder", Folder + "/i");

        Assert.InRange(DateTime.Parse(lines[0]), DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddMinutes(1));
        // The second line is the folder's own path.
        Assert.Equal(Folder + "/i", lines[1]);
    }

    [Fact]
    public void DirectoryGetFolders()
    {
        Write("dir/sub/a.txt", "x");
        Write("other/b.txt", "x");

        // Order() is used because listing order is not fixed; without SearchOption only the direct
        // subfolders appear.
        Assert.Equal([Folder + "/dir", Folder + "/other"], Out("Directory", "GetFolders", "/Folder", Folder).Order());
        Assert.Equal([Folder + "/dir", Folder + "/dir/sub", Folder + "/other"],
            Out("Directory", "GetFolders", "/Folder", Folder, "/SearchOption", "AllDirectories").Order());
        // With AllDirectories, "s*" matches only the nested sub folder, so the single result needs
        // no ordering.
        Assert.Equal([Folder + "/dir/sub"],
            Out("Directory", "GetFolders", "/Folder", Folder, "/SearchPattern", "s*", "/SearchOption", "AllDirectories"));
    }

    [Fact]
    public void DirectoryGetFiles()
    {
        Write("a.txt", "x");
        Write("b.log", "x");
        Write("dir/c.txt", "x");

        // Without SearchOption only top-level files are listed; dir/c.txt appears only with
        // AllDirectories.
        Assert.Equal([Folder + "/a.txt", Folder + "/b.log"], Out("Directory", "GetFiles", "/Folder", Folder).Order());
        Assert.Equal([Folder + "/a.txt"], Out("Directory", "GetFiles", "/Folder", Folder, "/SearchPattern", "*.txt"));
        Assert.Equal([Folder + "/a.txt"], Out("Directory", "GetFiles", "/Folder", Folder, "/SearchPattern", "a*.txt"));
        Assert.Equal([Folder + "/a.txt", Folder + "/dir/c.txt"],
            Out("Directory", "GetFiles", "/Folder", Folder, "/SearchPattern", "*.txt", "/SearchOption", "AllDirectories").Order());
    }

    [Fact]
    public void DirectoryGetRegion()
    {
        // Region is empty unless a subclass overrides it.
        Assert.Equal(Region, Run("Directory", "GetRegion", "/Folder", Root).Out);
    }

    [Fact]
    public void DirectoryGetBuckets()
    {
        var buckets = Out("Directory", "GetBuckets", "/Folder", Root);

        // A place with no bucket must list none; otherwise its bucket must be among those listed.
        if (Bucket == null)
            Assert.Empty(buckets);
        else
            Assert.Contains(Bucket, buckets);
    }

    [Fact]
    public void WriteStreamThenReadStream()
    {
        // Calls the file system directly instead of going through Program.Main.
        var fileSystem = FileSystem();
        // Folder + ".bin" names a file next to the test folder, not inside it.
        var path = Folder + ".bin";

        // The using block ends before the read; for S3, disposing the write stream is what uploads
        // the bytes.
        using (var write = fileSystem.File.CreateWriteFileStream(path))
            write.Write([1, 2, 3]);

        using var read = fileSystem.File.OpenReadFileStream(path);
        var bytes = new MemoryStream();
        read.CopyTo(bytes);
        Assert.Equal([1, 2, 3], bytes.ToArray());
    }

    [Fact]
    public void PathsFollowThePlace()
    {
        var path = Folder + "/d/a.txt";
        // Null credentials are enough here, since only the path object of the cloud file system is
        // used.
        var cloudPath = FileSystemFactory.Cloud(new NullS3Credential(), new S3Configuration(), new NullAzureCredential(),
            new AzureConfiguration(), new NullGoogleCredential(), new GoogleConfiguration()).Path;
        var category = Cloud == null ? FileSystemCategory.Win : FileSystemCategory.Cloud;
        var parsed = Cloud == null ? (null, null, path) : (Cloud, Bucket, path[(Root.Length + 1)..]);

        // CPath and the cloud file system's Path must agree on the directory name, file name,
        // combined path and category.
        Assert.Equal((Folder + "/d", "a.txt", path, category), (CPath.GetDirectoryName(path), CPath.GetFileName(path), CPath.Combine(Folder + "/d", "a.txt"), CPath.Category(path)));
        Assert.Equal((Folder + "/d", "a.txt", path, category), (cloudPath.GetDirectoryName(path), cloudPath.GetFileName(path), cloudPath.Combine(Folder + "/d", "a.txt"), cloudPath.Category(path)));
        CPath.Parse(path, out var cloud, out var bucket, out var key);
        Assert.Equal(parsed, (cloud, bucket, key));
        cloudPath.Parse(path, out cloud, out bucket, out key);
        Assert.Equal(parsed, (cloud, bucket, key));
    }
}
