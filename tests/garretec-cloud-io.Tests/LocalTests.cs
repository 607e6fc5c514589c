/*
 * Runs the shared job tests on local temporary folders through the Win file system. It also checks
 * library parts directly: reading and setting attributes, attribute calls throwing on cloud paths,
 * a fixed cloud file system writing locally when all credentials are null, and how cloud path
 * strings are recognised and split.
 */
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Cloud;
using garretec.cloud.io.Google;
using Xunit;

namespace garretec.cloud.io.Tests;

/// <summary>The jobs on local paths, which go to the Win classes.</summary>
public class LocalJobTests() : JobTests(Directory.CreateTempSubdirectory().FullName)
{
    /// <summary>
    /// The base job tests get their file system from this override, and here it is the local one.
    /// </summary>
    protected override IFileSystem FileSystem() => FileSystemFactory.Win();

    [Fact]
    public void DirectoryDownloadFromARelativeFolder()
    {
        // The inner folder is also named s, so the check below shows that only the leading source
        // folder maps to d, while the nested s stays as d/sub/s.
        Directory.CreateDirectory(Path.Combine(Local, "s", "sub", "s"));
        File.WriteAllText(Path.Combine(Local, "s", "sub", "s", "f.txt"), "deep");

        // Source and destination are given as relative names; the expected file under Local/d
        // shows they are resolved against Local.
        Assert.Equal(0, RunIn(Local, "Directory", "Download", "/Source", "s", "/Destination", "d").Code);
        Assert.Equal("deep", File.ReadAllText(Path.Combine(Local, "d", "sub", "s", "f.txt")));
    }
}

public class LocalLibraryTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void WinAttributesAreReadAndSet()
    {
        var win = FileSystemFactory.Win();
        var path = Path.Combine(_folder, "a.txt");
        win.File.WriteAllText(path, "x");

        win.File.SetAttributes(path, FileAttributes.ReadOnly);
        Assert.True(win.File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly));
        win.File.SetAttributes(path, FileAttributes.Normal);
        Assert.False(win.File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly));

        win.Directory.SetAttributes(_folder, FileAttributes.Directory | FileAttributes.ReadOnly);
        Assert.True(win.Directory.GetAttributes(_folder).HasFlag(FileAttributes.ReadOnly));
        // Takes ReadOnly off the folder again so it is not left read-only after the test.
        win.Directory.SetAttributes(_folder, FileAttributes.Directory);
    }

    [Fact]
    public void CloudAttributesAreNotSupported()
    {
        var cloud = FileSystemFactory.Cloud(new NullS3Credential(), new S3Configuration(), new NullAzureCredential(),
            new AzureConfiguration(), new NullGoogleCredential(), new GoogleConfiguration());

        // One path per cloud scheme, and each must throw both when reading and when setting
        // attributes.
        foreach (var path in new[] { "S3://b/a.txt", "AZ://c/a.txt", "GS://b/a.txt" })
        {
            Assert.Throws<NotSupportedException>(() => cloud.File.GetAttributes(path));
            Assert.Throws<NotSupportedException>(() => cloud.Directory.SetAttributes(path, FileAttributes.Normal));
        }
    }

    [Fact]
    public void FixedCloudFileSystemIsLocalWhenEveryCredentialIsNull()
    {
        // All three credentials are Null ones, so the local path below must be written through the
        // Win file system.
        var fixedFileSystem = new FixedCloudFileSystem(FileSystemFactory.Win(),
            FileSystemFactory.S3(new NullS3Credential(), new S3Configuration()),
            FileSystemFactory.Azure(new NullAzureCredential(), new AzureConfiguration()),
            FileSystemFactory.Google(new NullGoogleCredential(), new GoogleConfiguration()),
            new NullS3Credential(), new NullAzureCredential(), new NullGoogleCredential());
        var path = Path.Combine(_folder, "d", "fixed.txt");

        // Folder d does not exist yet, so the write has to create it as well.
        fixedFileSystem.File.WriteAllText(path, "local");

        Assert.Equal("local", File.ReadAllText(path));
        Assert.Equal(FileSystemCategory.Win, fixedFileSystem.Path.Category(path));
    }

    [Fact]
    public void CloudPathsAreRecognisedInEveryForm()
    {
        // The colon form s3:bucket:key counts as cloud, and an S3 path is neither Azure nor
        // Google.
        Assert.Equal((true, true, false, false), (CPath.IsCloud("s3:bucket:key"), CPath.IsS3("S3://b/k"), CPath.IsAzure("S3://b/k"), CPath.IsGoogle("S3://b/k")));
        Assert.Equal((true, true), (CPath.IsAzure("az:container:blob"), CPath.IsGoogle("go:bucket:object")));
        Assert.False(CPath.IsCloud("/tmp/a.txt"));

        // Parse splits a path into cloud, bucket and key, and the cloud name comes back in upper
        // case, so az becomes AZ.
        CPath.Parse("S3:bucket:dir/a.txt", out var cloud, out var bucket, out var key);
        Assert.Equal(("S3", "bucket", "dir/a.txt"), (cloud, bucket, key));
        CPath.Parse("az:container:dir/a.txt", out cloud, out bucket, out key);
        Assert.Equal(("AZ", "container", "dir/a.txt"), (cloud, bucket, key));
        // The backslash form is accepted too, and the key keeps its backslash separators.
        CPath.Parse(@"GS:\\bucket\dir\a.txt", out cloud, out bucket, out key);
        Assert.Equal(("GS", "bucket", @"dir\a.txt"), (cloud, bucket, key));
    }
}
