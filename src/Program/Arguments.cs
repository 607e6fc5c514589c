/*
 * Turns the command line into typed settings: the first word picks the command, the second picks
 * the subcommand, and the remaining options are read through ArgumentParser by a long and a short
 * name with any of the allowed prefixes. Paths have environment variables expanded, flags become
 * booleans, the encoding name becomes an Encoding and the search option becomes an enum. Print
 * writes the result back out with the secret values masked.
 */
using garretec.cloud.io.Framework;
using System;
using System.IO;
using System.Linq;


namespace garretec.cloud.io.Program
{
    internal class Arguments
    {
        /// <summary>
        /// The prefixes are tried in this order for each option name; "--File:x" matches only the
        /// "--" form, because it does not start with "-File:".
        /// </summary>
        internal static readonly string[] ValidPrefixes = new[] { "/", "-", "--" };


        /// <summary>
        /// Leaves every option unset with the Help command and RawArgs null, and Print needs
        /// RawArgs to be set.
        /// </summary>
        public Arguments()
        {
            Command = Command.Help;
        }


        /// <summary>
        /// RawArgs is stored before parsing, so Print can show it even when Initialize stops early.
        /// </summary>
        public Arguments(string[] args)
        {
            RawArgs = args;
            Command = Command.Help;

            Initialize(args);
        }

        public string[] RawArgs { get; set; }

        // all
        public Command Command { get; set; }

        public Subcommand Subcommand { get; set; }

        // all paths
        public string File { get; set; }

        // cp
        public string Source { get; set; }

        // cp
        public string Destination { get; set; }

        // cp, writeline
        public bool Overwrite { get; set; }

        // writefile/writeline
        public System.Text.Encoding Encoding { get; set; }

        // writefile/writeline
        public string Contents { get; set; }

        // all
        public bool Help { get; set; }

        // delete/dir
        public string Folder { get; set; }

        // delete/dir
        public bool Recursive { get; set; }

        // dir
        public string SearchPattern { get; set; }

        // dir
        public SearchOption? SearchOption { get; set; }

        // S3
        public string S3AccessKey { get; set; }

        // S3
        public string S3SecretKey { get; set; }

        // S3
        public string S3ServiceUrl { get; set; }

        // Azure - Option 1: Using Account Key
        public string AzAccountName { get; set; }

        // Azure - Option 1: Using Account Key
        public string AzAccountKey { get; set; }

        // Azure - Option 2: Using SAS Uri
        public string AzSasUri { get; set; }

        // Azure - Optional endpoint suffix
        public string AzEndpointSuffix { get; set; }

        // GCP - Google Storage API Credential file
        public string GoCredFile { get; set; }


        /// <summary>
        /// Each early return leaves Command at Help, or at Version once that has been seen, with no
        /// option read. Options are parsed only when the first two words name known enum values,
        /// matched ignoring case, and the command is not Help.
        /// </summary>
        private void Initialize(string[] args)
        {
            Command = Command.Help;

            if (args == null || args.Length < 1)
                return;

            var enumCommandRes = Enum.TryParse(args.FirstOrDefault(), true, out Command command);
            if (!enumCommandRes)
                return;

            if (command == Command.Help)
                return;

            // Version is stored at once, so it holds even when no valid subcommand follows. When a
            // subcommand is present, the later assignment keeps Version unless /Help turns it into
            // Help.
            if (command == Command.Version)
                Command = command;


            var enumSubcommandRes = Enum.TryParse(args.Skip(1).FirstOrDefault(), true, out Subcommand subcommand);
            if (!enumSubcommandRes)
                return;


            // The comparison is invariant and ignores case, so /file:x, -FILE:x and --File:x all
            // match the File option.
            var parser = new ArgumentParser(ValidPrefixes, args, StringComparison.InvariantCultureIgnoreCase);

            // The long name is tried before the short one, so when both are given the long one
            // wins; an option that is not given stays null.
            var file = parser.Parse(false, "File", "F");
            var source = parser.Parse(false, "Source", "S");
            var destination = parser.Parse(false, "Destination", "D");
            var overwrite = parser.Parse(true, "Overwrite", "O");
            var encoding = parser.Parse(false, "Encoding", "E");
            var contents = parser.Parse(false, "Contents", "C");
            var help = parser.Parse(true, "Help", "H");
            var folder = parser.Parse(false, "Folder", "L");
            var recursive = parser.Parse(true, "Recursive", "R");
            var searchPattern = parser.Parse(false, "SearchPattern", "SP");
            var searchOption = parser.Parse(false, "SearchOption", "SO");
            var s3AccessKey = parser.Parse(false, "S3AccessKey", "S3A");
            var s3SecretKey = parser.Parse(false, "S3SecretKey", "S3S");
            var s3ServiceUrl = parser.Parse(false, "S3ServiceUrl", "S3U");
            var azAccountName = parser.Parse(false, "AzAccountName", "AZN");
            var azAccountKey = parser.Parse(false, "AzAccountKey", "AZK");
            var azSasUri = parser.Parse(false, "AzSasUri", "AZS");
            var azEndpointSuffix = parser.Parse(false, "AzEndpointSuffix", "AZE");
            var goCredFile = parser.Parse(false, "GoCredFile", "GOC");

            // with exactly three arguments, args[2] is taken as the file path
            if (args.Length == 3)
                file = args.Skip(2).FirstOrDefault();

            // Runs after the three-argument rule, so a positional path is expanded too; for
            // example, %TEMP%\a.txt becomes the value of TEMP followed by \a.txt.
            if (file != null)
                file = Environment.ExpandEnvironmentVariables(file);

            if (source != null)
                source = Environment.ExpandEnvironmentVariables(source);

            if (destination != null)
                destination = Environment.ExpandEnvironmentVariables(destination);

            if (goCredFile != null)
                goCredFile = Environment.ExpandEnvironmentVariables(goCredFile);

            if (folder != null)
                folder = Environment.ExpandEnvironmentVariables(folder);

            // The parser returns "true" for a present flag and null otherwise, and bool.TryParse
            // fails on null, so an absent flag is false.
            if (!bool.TryParse(overwrite, out bool boolOverwrite))
                boolOverwrite = false;


            System.Text.Encoding enc = null;
            // Encoding.GetEncoding throws ArgumentException for a name it does not know, so a bad
            // encoding name fails construction instead of falling back.
            if (!string.IsNullOrEmpty(encoding))
                enc = System.Text.Encoding.GetEncoding(encoding);

            if (!bool.TryParse(help, out bool boolHelp))
                boolHelp = false;

            // /Help overrides the command, yet the subcommand and the other options are still
            // stored.
            if (boolHelp)
                command = Command.Help;


            if (!bool.TryParse(recursive, out bool boolRecursive))
                boolRecursive = false;

            // The value is nullable, so a missing or unparsable option stays distinct from an
            // explicit TopDirectoryOnly.
            SearchOption? searchOptEnum = null;
            if (Enum.TryParse(searchOption, true, out SearchOption parsedSearchOpt))
                searchOptEnum = parsedSearchOpt;


            RawArgs = args;
            Command = command;
            Subcommand = subcommand;
            File = file;
            Source = source;
            Destination = destination;
            Overwrite = boolOverwrite;
            Encoding = enc;
            Contents = contents;
            Help = boolHelp;
            Folder = folder;
            Recursive = boolRecursive;
            SearchPattern = searchPattern;
            SearchOption = searchOptEnum;
            S3AccessKey = s3AccessKey;
            S3SecretKey = s3SecretKey;
            S3ServiceUrl = s3ServiceUrl;
            AzAccountName = azAccountName;
            AzAccountKey = azAccountKey;
            AzSasUri = azSasUri;
            AzEndpointSuffix = azEndpointSuffix;
            GoCredFile = goCredFile;
        }

        /// <summary>
        /// Each secret value is replaced inside the joined raw line before that line is written,
        /// and is masked again on its own line, so neither output shows it in full. Options that
        /// were not given and flags that are false are left out.
        /// </summary>
        public void Print(TextWriter writer)
        {
            var rawArgs = string.Join(" ", RawArgs);
            // A key is shown as xxxxx followed by StringExtensions.TakeLast(key, 5), and the SAS
            // URI is shown in its MaskSasUri form.
            if (!string.IsNullOrEmpty(S3SecretKey))
                rawArgs = rawArgs.Replace(S3SecretKey, "xxxxx" + StringExtensions.TakeLast(S3SecretKey, 5));
            if (!string.IsNullOrEmpty(AzAccountKey))
                rawArgs = rawArgs.Replace(AzAccountKey, "xxxxx" + StringExtensions.TakeLast(AzAccountKey, 5));
            if (!string.IsNullOrEmpty(AzSasUri))
                rawArgs = rawArgs.Replace(AzSasUri, AzSasUri.MaskSasUri());
            writer.WriteLine("args        : " + rawArgs);
            writer.WriteLine($"command     : {Command}");

            if (!string.IsNullOrEmpty(File))
                writer.WriteLine("file        : " + File);

            if (!string.IsNullOrEmpty(Source))
                writer.WriteLine("source      : " + Source);

            if (!string.IsNullOrEmpty(Destination))
                writer.WriteLine("destination : " + Destination);

            if (Overwrite)
                writer.WriteLine($"overwrite   : {Overwrite}");

            if (Encoding != null)
                writer.WriteLine($"encoding    : {Encoding}");

            if (!string.IsNullOrEmpty(Contents))
                writer.WriteLine("contents    : " + Contents);

            if (Help)
                writer.WriteLine($"help        : {Help}");

            if (!string.IsNullOrEmpty(Folder))
                writer.WriteLine("folder      : " + Folder);

            if (Recursive)
                writer.WriteLine($"recursive   : {Recursive}");

            if (!string.IsNullOrEmpty(SearchPattern))
                writer.WriteLine("srchpattern : " + SearchPattern);

            if (SearchOption != null)
                writer.WriteLine($"srchoption  : {SearchOption}");

            // The access key, account name and endpoint are printed as given; only the secret key,
            // account key and SAS URI are masked.
            if (!string.IsNullOrEmpty(S3AccessKey))
                writer.WriteLine("s3accesskey  : " + S3AccessKey);

            if (!string.IsNullOrEmpty(S3SecretKey))
                writer.WriteLine("s3secretkey  : xxxxx" + StringExtensions.TakeLast(S3SecretKey, 5));

            if (!string.IsNullOrEmpty(S3ServiceUrl))
                writer.WriteLine("s3ServiceUrl : " + S3ServiceUrl);

            if (!string.IsNullOrEmpty(AzAccountName))
                writer.WriteLine("azacctname  : " + AzAccountName);

            if (!string.IsNullOrEmpty(AzAccountKey))
                writer.WriteLine("azacctkey   : xxxxx" + StringExtensions.TakeLast(AzAccountKey, 5));

            if (!string.IsNullOrEmpty(AzSasUri))
                writer.WriteLine("azsasuri    : " + AzSasUri.MaskSasUri());

            if (!string.IsNullOrEmpty(AzEndpointSuffix))
                writer.WriteLine("azendpoint  : " + AzEndpointSuffix);

            if (!string.IsNullOrEmpty(GoCredFile))
                writer.WriteLine("gocredfile  : " + GoCredFile);
        }
    }
}
