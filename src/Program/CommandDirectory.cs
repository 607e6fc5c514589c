/*
 * Runs the Directory command: checks that the arguments a subcommand needs are present, assigns
 * credentials for the cloud named by the relevant path, then calls the matching directory
 * operation on a cloud filesystem built with empty credentials. Results are written to standard
 * output, while diagnostics go through an optional log. The returned number becomes a status: -1
 * for a missing argument, 1 when Exists finds the folder, otherwise 0.
 */
using System;
using garretec.cloud.io;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Google;

namespace garretec.cloud.io.Program
{
    class CommandDirectory
    {
        private readonly Cloud.ICloudFileSystem _cloudFileSystem;
        private readonly ILog _log;

        /// <summary>
        /// Without a log, _log stays null and every _log?. call below does nothing.
        /// </summary>
        public CommandDirectory()
        {
            _cloudFileSystem = FileSystemFactory.Cloud(
                new NullS3Credential(),
                new S3Configuration(),
                new NullAzureCredential(),
                new AzureConfiguration(),
                new NullGoogleCredential(),
                new GoogleConfiguration()
            );
        }

		public CommandDirectory(ILog log)
		{
			_log = log;

			// Built with Null credentials; real ones are supplied per call by Credential.Assign
			// inside Run.
			_cloudFileSystem = FileSystemFactory.Cloud(
				new NullS3Credential(),
				new S3Configuration(),
				new NullAzureCredential(),
				new AzureConfiguration(),
				new NullGoogleCredential(),
				new GoogleConfiguration(),
				_log
			);
		}

		public int Run(Arguments arguments)
        {
            // Only Directory is accepted; Program.RunCommand sends the other commands elsewhere.
            if (arguments.Command != Command.Directory)
                throw new ArgumentException($"command should be {Command.Directory}");

            // Download needs both Source and Destination; every other subcommand, including
            // unknown ones, needs Folder, so an unknown subcommand without Folder returns -1
            // before reaching the default case.
            if (arguments.Subcommand == Subcommand.Download)
            {
                if (!ValidateArg(arguments.Source, "Source")) return -1;
                if (!ValidateArg(arguments.Destination, "Destination")) return -1;
            }
            else
            {
                if (!ValidateArg(arguments.Folder, "Folder")) return -1;
            }		

            string areaPath;

            // Credentials come from the cloud path: Source for Download, whose Destination is the
            // local folder, and Folder otherwise.
            if (arguments.Subcommand == Subcommand.Download)
                areaPath = arguments.Source;
            else
                areaPath = arguments.Folder;

            // Must run before the switch, since it may prompt on the console for missing keys and
            // configures the filesystem the operations use.
            Credential.Assign(areaPath, arguments, _cloudFileSystem);

            int result = 0; //return 0 is all ascii good

            switch (arguments.Subcommand)
            {
                case Subcommand.Download:
                    _cloudFileSystem.Directory.Download(
                        arguments.Source,
                        arguments.Destination
                    );
                break;

                case Subcommand.Create:
                    _cloudFileSystem.Directory.CreateDirectory(
                        arguments.Folder
                    );
                break;                

                case Subcommand.Exists:
                    var exists = _cloudFileSystem.Directory.Exists(
                        arguments.Folder
                    );
					// A found folder yields 1, so callers can test existence from the process
					// status as well as from the printed True or False.
					result = exists ? 1 : 0;

					_log?.Debug($"result: {exists}");
					Console.Write(exists);
                break;

                case Subcommand.Delete:
                    _cloudFileSystem.Directory.Delete(
                        arguments.Folder,
                        arguments.Recursive
                    );
                    break;

                case Subcommand.GetFiles:
                    // A missing pattern and option default to "*" and top-level only; each match
                    // is printed on its own line.
                    foreach (var file in _cloudFileSystem.Directory.GetFiles(
                        arguments.Folder,
                        arguments.SearchPattern ?? "*",
                        arguments.SearchOption ?? System.IO.SearchOption.TopDirectoryOnly
                    ))
                        Console.WriteLine(file);
                    break;

                case Subcommand.GetFolders:
                    foreach (var folder in _cloudFileSystem.Directory.GetDirectories(
                        arguments.Folder,
                        arguments.SearchPattern ?? "*",
                        arguments.SearchOption ?? System.IO.SearchOption.TopDirectoryOnly
                    ))
                        Console.WriteLine(folder);
                    break;

                case Subcommand.GetInfo:
                    var info = _cloudFileSystem.Directory.GetInfo(
                        arguments.Folder
                    );

					// Both values are logged and then printed, one per line.
					_log?.Debug("result:");
					_log?.Debug(info.CreationTimeUtc);
					_log?.Debug(info.FullName);
					

					Console.WriteLine(info.CreationTimeUtc);
                    Console.WriteLine(info.FullName);
					
					break;

                case Subcommand.GetRegion:
                    var region = _cloudFileSystem.Directory.GetRegion(
                        arguments.Folder
                    );
					_log?.Debug("result: " + region);

					Console.Write(region);
                    break;

                case Subcommand.GetBuckets:
                    foreach (var bucket in _cloudFileSystem.Directory.GetBuckets(
                        arguments.Folder
                    ))
                        Console.WriteLine(bucket);
                    break;
                default:
                    throw new ArgumentException($"unrecognized subcommand:{arguments.Subcommand}");
            }

            return result;
        }

        /// <summary>
        /// Null and empty both count as missing and log an error naming the parameter.
        /// </summary>
        private bool ValidateArg(string value, string name)
        {
            if (string.IsNullOrEmpty(value))
            {
				_log?.Error("parameter " + name + " is required");
				return false;
            }

            return true;
        }
    }
}
