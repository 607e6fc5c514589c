/*
 * Drives the command line through Cli.Run, which returns the exit code, standard output and
 * standard error. The tests cover help, version, errors for missing required switches, switch
 * spelling, masking of secrets in the log, the exit code of a failing job and commands run without
 * a log.
 */
using Xunit;

namespace garretec.cloud.io.Tests;

public class ProgramTests
{
    /// <summary>
    /// The cases are no arguments, Help as a command or as a switch, and a help switch after a
    /// complete command; each must exit 0 with nothing on stdout.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("Help")]
    [InlineData("/Help")]
    [InlineData("File", "Exists", "/File", "a.txt", "/Help")]
    public void HelpPrintsTheUsageToStderr(params string[] args)
    {
        var (code, output, err) = Cli.Run("", args);

        Assert.Equal((0, ""), (code, output));
        Assert.Contains("Usage: garretec-cloud-io [command] [subcommand] [arguments]", err);
    }

    [Fact]
    public void VersionPrintsTheAssemblyVersion()
    {
        var (code, output, _) = Cli.Run("", "Version");

        Assert.Equal(0, code);
        // The output must be four dotted numbers followed by " .net" and nothing else.
        Assert.Matches(@"^\d+\.\d+\.\d+\.\d+ \.net$", output);
    }

    /// <summary>
    /// The first value is the switch name the error must mention, and the rest are the arguments.
    /// </summary>
    [Theory]
    [InlineData("File", "File", "ReadText")]
    [InlineData("Contents", "File", "WriteText", "/File", "a.txt")]
    [InlineData("Destination", "File", "Copy", "/Source", "a.txt")]
    [InlineData("Source", "Directory", "Download", "/Destination", "d")]
    [InlineData("Folder", "Directory", "GetFiles", "/SearchPattern", "*")]
    public void AMissingRequiredSwitchIsReported(string name, params string[] args)
    {
        var (code, _, err) = Cli.Run("", args);

        Assert.Equal(-1, code);
        Assert.Contains($"parameter {name} is required", err);
    }

    [Fact]
    public void SwitchesTakeEveryPrefixAndTheColonForm()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(folder, "a.txt");

        // Lower case command names, -F as a prefix of File and the --Contents:value form all work,
        // and the quotes around the value are removed.
        Assert.Equal(0, Cli.Run("", "file", "writetext", "-F", path, "--Contents:\"quoted\"").Code);

        Assert.Equal("quoted", File.ReadAllText(path));
        // Exists exits with 1 and prints True when the file is there, and the path is accepted
        // without its /File switch.
        Assert.Equal((1, "True"), (Cli.Run("", "File", "Exists", path) is var r ? (r.Code, r.Out) : default));
    }

    [Fact]
    public void SecretsOnTheCommandLineAreMaskedInTheLog()
    {
        // Secrets come both as a following argument and in the colon form, and the SAS signature
        // sits inside a URI query.
        var (_, _, err) = Cli.Run("", "File", "Exists", "/File", "/nonexistent/a.txt", "/S3SecretKey", "s3-secret-value",
            "/AzAccountKey:az-account-key", "/AzSasUri", "https://host/?sv=1&sig=sas-signature");

        Assert.Contains("args        : File Exists", err);
        Assert.DoesNotContain("s3-secret", err);
        Assert.DoesNotContain("az-account", err);
        Assert.DoesNotContain("sas-sig", err);
    }

    [Fact]
    public void AFailingJobExitsWithMinusOne()
    {
        var (code, _, err) = Cli.Run("", "File", "ReadText", "/File", "/nonexistent/dir/a.txt");

        Assert.Equal(-1, code);
        Assert.Contains("unhandled error", err);
    }

    [Fact]
    public void CommandsBuiltWithoutALogStillRunTheirJob()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(folder, "a.txt");
        File.WriteAllText(path, "x");

        // Commands built directly from Arguments still return 1 from Exists for a present file or
        // folder.
        Assert.Equal(1, new Program.CommandFile().Run(new Program.Arguments(["File", "Exists", "/File", path])));
        Assert.Equal(1, new Program.CommandDirectory().Run(new Program.Arguments(["Directory", "Exists", "/Folder", folder])));
    }
}
