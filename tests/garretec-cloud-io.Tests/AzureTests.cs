/*
 * Runs the shared JobTests against the Azure container container1. The account name, key, endpoint
 * suffix and SAS uri all come from environment variables. A static constructor creates the
 * container before any test, and AzureSasJobTests repeats every test using only the SAS uri.
 */
using garretec.cloud.io.Azure;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Auth;
using Microsoft.Azure.Storage.Blob;
using Xunit;

namespace garretec.cloud.io.Tests;

/// <summary>
/// The jobs on AZ paths, against azurite as tests/run starts it (stubs/start): with the dev account's key
/// over https, and with an account SAS uri.
/// </summary>
public class AzureJobTests : JobTests
{
    private const string ContainerName = "container1";
    protected static readonly string AccountName = Environment.GetEnvironmentVariable("AZ_ACCOUNT_NAME");
    protected static readonly string AccountKey = Environment.GetEnvironmentVariable("AZ_ACCOUNT_KEY");
    protected static readonly string EndpointSuffix = Environment.GetEnvironmentVariable("AZ_ENDPOINT_SUFFIX");
    protected static readonly string SasUri = Environment.GetEnvironmentVariable("AZ_SAS_URI");

    static AzureJobTests()
    {
        // CreateIfNotExists lets repeated runs against the same account succeed. The true argument
        // asks for HTTPS endpoints.
        new CloudStorageAccount(new StorageCredentials(AccountName, AccountKey), EndpointSuffix, true)
            .CreateCloudBlobClient().GetContainerReference(ContainerName).CreateIfNotExists();
    }

    public AzureJobTests() : base("AZ://" + ContainerName) { }

    /// <summary>
    /// JobTests.Run appends these switches to every job's arguments.
    /// </summary>
    protected override string[] Credentials => ["/AzAccountName", AccountName, "/AzAccountKey", AccountKey, "/AzEndpointSuffix", EndpointSuffix];
    protected override string Bucket => ContainerName;
    protected override string Cloud => "AZ";

    protected override IFileSystem FileSystem() =>
        FileSystemFactory.Azure(new AzureCredential { AccountName = AccountName, AccountKey = AccountKey },
            new AzureConfiguration { EndpointSuffix = EndpointSuffix });

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AMissingAccountIsAskedFor(bool answerWithSasUri)
    {
        var path = Write("asked.txt", "x");
        // Supplies one answer line per prompt: either the SAS uri alone, or the account name
        // followed by the key.
        var answers = answerWithSasUri ? SasUri + "\n" : AccountName + "\n" + AccountKey + "\n";

        // Calls Cli.Run directly, so no credential switches are added. Only the endpoint suffix is
        // passed, which leaves the account to be asked for.
        var (code, output, _) = Cli.Run(answers, "File", "ReadText", "/File", path, "/AzEndpointSuffix", EndpointSuffix);

        // Prompts end without a line break, so the expected output is the prompts followed
        // directly by the file text "x".
        var prompts = "Input AzAccounName or AzSasUri: " + (answerWithSasUri ? "" : "Input AzAccountKey: ");
        Assert.Equal((0, prompts + "x"), (code, output));
    }
}

public class AzureSasJobTests : AzureJobTests
{
    /// <summary>
    /// Only the SAS uri is passed, so every inherited job must succeed with SAS access alone.
    /// </summary>
    protected override string[] Credentials => ["/AzSasUri", SasUri];

    protected override IFileSystem FileSystem() =>
        FileSystemFactory.Azure(new AzureCredential { AzureSasUri = SasUri }, new AzureConfiguration { UseSas = true });
}
