/*
 * Runs the shared JobTests against bucket1 on the storage endpoint named by STORAGE_EMULATOR_HOST,
 * authenticating with the service-account file named by GO_CRED_FILE. A static constructor creates
 * the bucket before any test runs. Further tests cover prompting for a missing credential file,
 * reporting malformed JSON, the mutex left by a mem: credential, and FixedCloudFileSystem choosing
 * Google.
 */
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Cloud;
using garretec.cloud.io.Google;
using Xunit;

namespace garretec.cloud.io.Tests;

/// <summary>
/// The jobs on GS paths, against the Cloud Storage stand-in that tests/run starts (STORAGE_EMULATOR_HOST),
/// with the service-account file it makes (GO_CRED_FILE).
/// </summary>
public class GoogleJobTests : JobTests
{
    private const string BucketName = "bucket1";
    private static readonly string CredFile = Environment.GetEnvironmentVariable("GO_CRED_FILE");

    static GoogleJobTests()
    {
        var project = Environment.GetEnvironmentVariable("GO_PROJECT");
        using var http = new HttpClient();
        // EnsureSuccessStatusCode throws on a non-success reply, which fails the type's
        // initialization and with it every test in the class.
        http.PostAsync(Environment.GetEnvironmentVariable("STORAGE_EMULATOR_HOST") + "/b?project=" + project, new StringContent($"{{\"name\": \"{BucketName}\"}}"))
            .Result.EnsureSuccessStatusCode();
    }

    public GoogleJobTests() : base("GS://" + BucketName) { }

    protected override string[] Credentials => ["/GoCredFile", CredFile];
    protected override string Bucket => BucketName;
    protected override string Cloud => "GS";

    /// <summary>
    /// The credential carries the JSON text of the file, not the file's path.
    /// </summary>
    private static GoogleCredential Credential() => new() { CredentialsJson = File.ReadAllText(CredFile) };

    protected override IFileSystem FileSystem() => FileSystemFactory.Google(Credential(), new GoogleConfiguration());

    [Fact]
    public void AMissingCredentialFileIsAskedFor()
    {
        var path = Write("asked.txt", "x");

        // No /GoCredFile is passed, so the program asks for it and receives the file path as the
        // answer.
        var (code, output, _) = Cli.Run(CredFile + "\n", "File", "ReadText", "/File", path);

        Assert.Equal((0, "Input GoCredFile: x"), (code, output));
    }

    [Fact]
    public void AMalformedCredentialFileIsReported()
    {
        var bad = Path.Combine(Local, "bad.json");
        File.WriteAllText(bad, "{not json");

        // The malformed file is passed explicitly, so the parse error is reported instead of a
        // prompt, and the exit code is -1.
        var (code, _, err) = Cli.Run("", "File", "ReadText", "/File", Folder + "/a.txt", "/GoCredFile", bad);

        Assert.Equal(-1, code);
        Assert.Contains("Error deserializing JSON credential data", err);
    }

    [Fact]
    public void AMemoryCredentialLeavesItsMutexFree()
    {
        var name = Guid.NewGuid().ToString("N");

        // The job's result is ignored; only the state of the named mutex afterwards matters.
        Cli.Run("", "File", "ReadText", "/File", Folder + "/a.txt", "/GoCredFile", "mem:" + name);

        var taken = false;
        // The check runs on a separate thread because a Mutex is reentrant for its owning thread,
        // so WaitOne here would succeed even if the job still held it. OpenExisting requires the
        // mutex named name + "mutex" to exist.
        var other = new Thread(() =>
        {
            using var mutex = Mutex.OpenExisting(name + "mutex");
            taken = mutex.WaitOne(0);
            // Releases the mutex again so the thread does not end while still holding it.
            if (taken)
                mutex.ReleaseMutex();
        });
        other.Start();
        other.Join();
        Assert.True(taken);
    }

    [Fact]
    public void FixedCloudFileSystemChoosesGoogleForAGoogleCredential()
    {
        // S3 and Azure get Null credentials and only Google gets a real one, so reading back the
        // written text shows that the Google file system was chosen.
        var fixedFileSystem = new FixedCloudFileSystem(FileSystemFactory.Win(),
            FileSystemFactory.S3(new NullS3Credential(), new S3Configuration()),
            FileSystemFactory.Azure(new NullAzureCredential(), new AzureConfiguration()),
            (IGoogleFileSystem)FileSystem(),
            new NullS3Credential(), new NullAzureCredential(), Credential());
        var path = Write("fixed.txt", "google");

        Assert.Equal("google", fixedFileSystem.File.ReadAllText(path));
        Assert.Equal(FileSystemCategory.Cloud, fixedFileSystem.Path.Category(path));
    }
}
