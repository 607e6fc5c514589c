/*
 * Runs Program.Main in-process with console input, output and error redirected to strings, and
 * splits the output into lines. Parallel tests are turned off for the whole assembly because
 * console redirection and the working directory are shared across the process.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace garretec.cloud.io.Tests;

/// <summary>Runs the program's own start, as a user runs it, and keeps what it printed.</summary>
public static class Cli
{
    public static (int Code, string Out, string Err) Run(string input, params string[] args)
    {
        // Saves the real console streams and restores them in finally, so a Main that throws still
        // leaves the console as it was.
        var (stdout, stderr, stdin) = (Console.Out, Console.Error, Console.In);
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o);
        Console.SetError(e);
        Console.SetIn(new StringReader(input));
        try
        {
            var code = global::garretec.cloud.io.Program.Program.Main(args);
            return (code, o.ToString(), e.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
            Console.SetIn(stdin);
        }
    }

    /// <summary>
    /// Trimming removes the trailing \r of each line, and empty entries are dropped, including the
    /// one after a final newline.
    /// </summary>
    public static string[] Lines(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
