/*
 * Runs the shared job tests against the S3 service at the address in S3_SERVICE_URL, inside one
 * bucket that is created once per test class. It adds checks for finding a folder past the first
 * page of listed keys and for prompting for a missing secret key.
 */
using Amazon.S3;
using Amazon.S3.Model;
using garretec.cloud.io.AmazonS3;
using Xunit;

namespace garretec.cloud.io.Tests;

/// <summary>The jobs on S3 paths, against the S3 stand-in that tests/run starts (S3_SERVICE_URL).</summary>
public class S3JobTests : JobTests
{
    private const string BucketName = "bucket1";
    private static readonly string ServiceUrl = Environment.GetEnvironmentVariable("S3_SERVICE_URL");

    /// <summary>
    /// A static constructor runs once before the class is first used, so the bucket is created once
    /// for all tests, and Wait blocks until that is done.
    /// </summary>
    static S3JobTests()
    {
        using var client = new AmazonS3Client("test", "secret", new AmazonS3Config { ServiceURL = ServiceUrl });
        client.PutBucketAsync(BucketName).Wait();
    }

    public S3JobTests() : base("S3://" + BucketName) { }

    protected override string[] Credentials => ["/S3AccessKey", "test", "/S3SecretKey", "secret", "/S3ServiceUrl", ServiceUrl];
    protected override string Region => "us-east-1";
    protected override string Bucket => BucketName;
    protected override string Cloud => "S3";

    protected override IFileSystem FileSystem() =>
        FileSystemFactory.S3(new S3Credential { AccessKey = "test", SecretKey = "secret" }, new S3Configuration { ServiceUrl = ServiceUrl });

    [Fact]
    public async Task DirectoryExistsPastTheFirstThousandKeys()
    {
        using var client = new AmazonS3Client("test", "secret", new AmazonS3Config { ServiceURL = ServiceUrl });
        var key = Folder[(Root.Length + 1)..];
        // Keys key/a/0000 to key/a/0999 sort before key/z/last.txt. That puts z past the first
        // 1000 keys an S3 listing page returns, so Exists must read on to later pages.
        await Task.WhenAll(Enumerable.Range(0, 1000).Select(i => client.PutObjectAsync(new PutObjectRequest
            { BucketName = BucketName, Key = $"{key}/a/{i:D4}", ContentBody = "" })));
        Write("z/last.txt", "x");

        Assert.Equal((1, "True"), (Run("Directory", "Exists", "/Folder", Folder + "/z") is var r ? (r.Code, r.Out) : default));
    }

    [Fact]
    public void AMissingSecretKeyIsAskedFor()
    {
        var path = Folder + "/asked.txt";

        // No /S3SecretKey is given, so the tool prints a prompt on stdout and reads the secret
        // from the input given as the first argument.
        var (code, output, _) = Cli.Run("secret\n", "File", "WriteText", "/File", path, "/Contents", "x", "/S3AccessKey", "test", "/S3ServiceUrl", ServiceUrl);

        Assert.Equal((0, "Input S3SecretKey: "), (code, output));
        Assert.Equal("x", Run("File", "ReadText", "/File", path).Out);
    }
}
