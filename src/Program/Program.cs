/*
 * Entry point of the command-line tool: it parses the arguments, dispatches to Help, Version, File
 * or Directory, and turns the outcome into the process exit code. Timing and diagnostic lines go
 * to standard error through the shared log, keeping standard output for results alone. Any
 * exception escaping a command is logged and becomes -1, so the exit code is -1 on failure, 1 when
 * an Exists check finds its target and 0 otherwise. The help text documents the path forms,
 * credential switches and subcommands handled by the command classes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using garretec.cloud.io;

namespace garretec.cloud.io.Program
{
    class Program
    {
		/// <summary>
		/// One log for the whole run, shared with each command object created in RunCommand.
		/// </summary>
		internal static ILog Log = new Log();

		public static int Main(string[] args)
        {
            try
            {
                // Measures the whole run from argument parsing to the command's return, reported
                // as the duration below.
                Stopwatch s = new Stopwatch();
                s.Start();

                // Parsing sits inside the try, so anything it throws is logged and ends in -1.
                var arguments = new Arguments(args);
				Log.Debug("application : Renvetor Cloud IO v" + GetVersion());
				Log.Debug($"start time  : {DateTime.Now:yyyy-MM-dd HH:mm:ss fff}");
				// Echoes the parsed arguments to standard error before the command runs.
				arguments.Print(Log.DebugWriter);

                var result = RunCommand(arguments);
                
                s.Stop();

				Log.Debug($"finish time : {DateTime.Now:yyyy-MM-dd HH:mm:ss fff}");
				Log.Debug($"duration    : {s.Elapsed}");
				Log.Debug($"result      : {result}");

                return result;
            }
            catch (Exception x)
            {
				// Anything thrown, including ArgumentException for unknown commands and
				// subcommands, ends here and yields -1.
				Log.Error($"unhandled error : {x}");
				return -1;
			}
        }

        public static int RunCommand(Arguments arguments)
        {
            // Help and Version leave this at 0; only File and Directory produce other values.
            int result = 0; //return 0 is all ascii good

            switch (arguments.Command)
            {
                case Command.Help:
                    // Help goes to standard error like other diagnostics, so it never mixes with
                    // result output.
                    PrintHelp(Log.DebugWriter);
                    break;

                case Command.Version:
                    // Version is a result and goes to standard output, without a trailing newline.
                    Console.Write(GetVersion());
                    break;

                case Command.File:
                    // A new command object, with its own filesystem, is built for each call.
                    result = new CommandFile(Log).Run(arguments);
                    break;

                case Command.Directory:
                    result = new CommandDirectory(Log).Run(arguments);
                    break;

                default:
                    // Thrown rather than returned, so Main logs it with the rest and exits -1.
                    throw new ArgumentException($"unrecognized command:{arguments.Command}");
            }

            return result;
        }

        private static string GetVersion()
        {
            return typeof(Program).Assembly.GetName().Version?.ToString() + " .net";
        }

        private static void PrintHelp(TextWriter writer)
        {
            // RunCommand passes the log's debug writer, which is standard error.
            writer.WriteLine("Usage: garretec-cloud-io [command] [subcommand] [arguments]");
            writer.WriteLine("Provides file io access to s3, azure, and google cloud storage");
            writer.WriteLine("Cloud paths must be in the form of");
            writer.WriteLine("   S3://<bucket>/<key>  example: S3://examplebucket/folder1/test1.txt");
            writer.WriteLine("   AZ://<blobcontainer>/<blobname>  example: AZ://example-container/folder1/test1.txt");
            writer.WriteLine("   GS://<bucket>/<objectname>  example: GS://example-bucket-perm/folder1/test1.txt");
            // These switches are the ones Credential.Assign reads; any it finds empty it asks for
            // on the console.
            writer.WriteLine("Credentials can be provided via these command line switches (insecure!), or provided via command prompt after launching exe");
            writer.WriteLine("   /S3AccessKey <accesskey> /S3SecretKey <secretkey> [/S3ServiceUrl <optionalserviceurl>]");
            writer.WriteLine("   /AzAccountName <accountname> /AzAccountKey <accountkey> [/AzEndpointSuffix <optionalsuffix>]");
			writer.WriteLine("   /AzSasUri <sasuri>");
			// The mem: form names a memory-mapped file read through MemFile.
			writer.WriteLine("   /GoCredFile <localjsoncredfile or mem:memmappedfile>");
            writer.WriteLine("Commands:");
            writer.WriteLine("   Help");
            writer.WriteLine("      Display help");
            writer.WriteLine("      Usage: garretec-cloud-io Help");
            
            writer.WriteLine("   Version");
            writer.WriteLine("      Display version info");
            writer.WriteLine("      Usage: garretec-cloud-io version");
            // Matches GetVersion, which appends .net after the version number.
            writer.WriteLine("      Returns: Major.Minor.Release.Build framework");

            writer.WriteLine("   File");
            writer.WriteLine("      Execute file functions");
            writer.WriteLine("      Usage: garretec-cloud-io File [subcommand] [arguments]");
            
            writer.WriteLine("   Directory");
            writer.WriteLine("      Execute directory functions");
            writer.WriteLine("      Usage: garretec-cloud-io Directory [subcommand] [arguments]");

            writer.WriteLine("File Subcommands:");
            writer.WriteLine("   File Copy");
            writer.WriteLine("      Copy a cloud file to another cloud location (intra cloud not supported)");
            writer.WriteLine("      Usage: garretec-cloud-io File Move /Source <cloudfile1> /Destination <cloudfile2> [/Overwrite]");

            writer.WriteLine("   File Download");
            writer.WriteLine("      Download a cloud file");
            writer.WriteLine("      Usage: garretec-cloud-io File Download /Source <cloudfile> /Destination <localfile> [/Overwrite]");
                        
            writer.WriteLine("   File Upload");
            writer.WriteLine("      Upload a cloud file");
            // Credentials here come from the Destination path, the cloud side of an upload.
            writer.WriteLine("      Usage: garretec-cloud-io File Upload /Source <localfile> /Destination <cloudfile> [/Overwrite]");

            writer.WriteLine("   File Exists");
            writer.WriteLine("      Determine if a cloud file exists");
            writer.WriteLine("      Usage: garretec-cloud-io File Exists /File <cloudfile>");
            // The process exit code is also 1 for True and 0 for False.
            writer.WriteLine("      Returns: True or False");

            writer.WriteLine("   File Delete");
            writer.WriteLine("      Delete a cloud file");
            writer.WriteLine("      Usage: garretec-cloud-io File Delete /File <cloudfile>");
            
            writer.WriteLine("   File GetInfo");
            writer.WriteLine("      Returns a cloud files info");
            writer.WriteLine("      Usage: garretec-cloud-io File GetInfo /File <cloudfile>");
            // The escaped backslashes print the characters \r\n as text, standing for the line
            // breaks the command writes between values.
            writer.WriteLine("      Returns: CreationTimeUtc\\r\\nFullName\\r\\nLength");
            
            writer.WriteLine("   File ReadBytes");
            writer.WriteLine("      Returns a cloud files bytes as a base 64 encoded string");
            writer.WriteLine("      Usage: garretec-cloud-io File ReadBytes /File <cloudfile>");
            // Same base64 form WriteBytes accepts as Contents.
            writer.WriteLine("      Returns: base64encodedstring");
            
            writer.WriteLine("   File ReadText");
            writer.WriteLine("      Returns a cloud files text");
            // Without /Encoding the command uses the read overload that takes no encoding.
            writer.WriteLine("      Usage: garretec-cloud-io File ReadText /File <cloudfile> [/Encoding <utf-8, etc>]");
            writer.WriteLine("      Returns: string");

            writer.WriteLine("   File WriteBytes");
            writer.WriteLine("      Writes a cloud file");
            writer.WriteLine("      Usage: garretec-cloud-io File WriteBytes /File <cloudfile> /Contents <base64encoded>");
            
            writer.WriteLine("   File WriteText");
            writer.WriteLine("      Writes a cloud file");
            writer.WriteLine("      Usage: garretec-cloud-io File WriteText /File <cloudfile> /Contents <string> [/Encoding <utf-8, etc>]");

            writer.WriteLine("Directory Subcommands:");
            writer.WriteLine("   Directory Download");
            writer.WriteLine("      Download the contents of a cloud folder");
            // Both /Source and /Destination are checked as required, and credentials come from the
            // Source path.
            writer.WriteLine("      Usage: garretec-cloud-io Directory Download /Source <cloudfolder> /Destination <localfolder>");
                        
            writer.WriteLine("   Directory Create");
            writer.WriteLine("      Create a cloud folder (note that most cloud providers dirs are virtual, so this is all trickery)");
            writer.WriteLine("      Usage: garretec-cloud-io Directory Create /Folder <cloudfolder>");
                        
            writer.WriteLine("   Directory Delete");
            writer.WriteLine("      Delete a cloud folder");
            // /Recursive is passed straight to the delete call.
            writer.WriteLine("      Usage: garretec-cloud-io Directory Delete /Folder <cloudfolder> [/Recursive]");
                        
            writer.WriteLine("   Directory Exists");
            writer.WriteLine("      Test if a cloud folder exists");
            writer.WriteLine("      Usage: garretec-cloud-io Directory Exists /Folder <cloudfolder>");
            // As with File Exists, the exit code is 1 for True.
            writer.WriteLine("      Returns: True or False");
                        
            writer.WriteLine("   Directory GetInfo");
            writer.WriteLine("      Returns a cloud files info");
            writer.WriteLine("      Usage: garretec-cloud-io Directory GetInfo /Folder <cloudfolder>");
            writer.WriteLine("      Returns: CreationTimeUtc\\r\\nFullName");
                        
            writer.WriteLine("   Directory GetFolders");
            writer.WriteLine("      Searchs for folders");
            // Missing /SearchPattern and /SearchOption default to * and TopDirectoryOnly.
            writer.WriteLine("      Usage: garretec-cloud-io Directory GetFolders /Folder <cloudfolder> [/SearchPattern <pattern>] [/SearchOption TopDirectoryOnly or AllDirectories] ");
            writer.WriteLine("      Returns: folder1\\r\\nfolder2\\r\\nfolderN\\r\\n");
                        
            writer.WriteLine("   Directory GetFiles");
            writer.WriteLine("      Searchs for files");
            writer.WriteLine("      Usage: garretec-cloud-io Directory GetFiles /Folder <cloudfolder> [/SearchPattern <pattern>] [/SearchOption TopDirectoryOnly or AllDirectories] ");
            writer.WriteLine("      Returns: file1\\r\\nfile2\\r\\nfileN\\r\\n");
                        
            writer.WriteLine("   Directory GetRegion");
            writer.WriteLine("      Returns the region associationed with a cloud folder (S3 only)");
            writer.WriteLine("      Usage: garretec-cloud-io Directory GetRegion /Folder <cloudfolder>");
            writer.WriteLine("      Returns: region name");
                        
            writer.WriteLine("   Directory GetBuckets");
            writer.WriteLine("      Returns buckets (or containers) associated with the provided credentials");
            // The folder path is also what Credential.Assign uses to pick the cloud and its
            // credentials.
            writer.WriteLine("      Note: A folder shouldnt really be required, but the pathing info tells us which cloud to query");
            writer.WriteLine("      Usage: garretec-cloud-io Directory GetBuckets /Folder <cloudfolder>");
            writer.WriteLine("      Returns: bucket1\\r\\nbucket2\\r\\nbucketN\\r\\n");
        }
    }
}
