/*
 * Runs the File command in three passes over the subcommand: first it checks that the arguments
 * that subcommand needs are present, then it picks which path decides the cloud and assigns
 * credentials for it, then it performs the read, write, copy or transfer on a cloud filesystem
 * built with empty credentials. Results go to standard output and diagnostics to the optional log.
 * The status is -1 for a missing argument, 1 when Exists finds the file, otherwise 0.
 */
using System;
using System.Text;
using garretec.cloud.io;
using garretec.cloud.io.Azure;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Google;

namespace garretec.cloud.io.Program
{
    class CommandFile
    {
        private readonly Cloud.ICloudFileSystem _cloudFileSystem;
        private readonly ILog _log;

        /// <summary>
        /// Without a log, _log stays null and the _log?. calls do nothing.
        /// </summary>
        public CommandFile()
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

		public CommandFile(ILog log)
		{
			_log = log;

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
            if (arguments.Command != Command.File)
                throw new ArgumentException($"command should be {Command.File}");

            // Validation groups: Copy, Download and Upload need Source and Destination; WriteBytes
            // and WriteText need File and Contents; everything else, unknown subcommands included,
            // needs File.
            switch (arguments.Subcommand)
            {
                case Subcommand.Copy:
                case Subcommand.Download:
                case Subcommand.Upload:
                    if (!ValidateArg(arguments.Source, "Source")) return -1;
                    if (!ValidateArg(arguments.Destination, "Destination")) return -1;
                    break;

                case Subcommand.WriteBytes:
                case Subcommand.WriteText:
                    if (!ValidateArg(arguments.File, "File")) return -1;
                    if (!ValidateArg(arguments.Contents, "Contents")) return -1;
                    break;

                default:
                    if (!ValidateArg(arguments.File, "File")) return -1;
                    break;
            }

            string filePath;

            // The path chosen must be the cloud one, since it selects which provider gets
            // credentials: Upload reads a local Source, so Destination is used; Copy and Download
            // use Source; the rest use File.
            switch(arguments.Subcommand)
            {
                case Subcommand.Copy:
                case Subcommand.Download:
                    filePath = arguments.Source;
                    break;

                case Subcommand.Upload:
                    filePath = arguments.Destination;
                    break;

                default:
                    filePath = arguments.File;
                    break;
            }

            // May prompt on the console for missing keys, so it must precede any filesystem call.
            Credential.Assign(filePath, arguments, _cloudFileSystem);

            int result = 0; //return 0 is all ascii good

            switch (arguments.Subcommand)
            {
                case Subcommand.Copy:
                    _cloudFileSystem.File.Copy(
                        arguments.Source,
                        arguments.Destination,
                        arguments.Overwrite
                    );
                break;
                
                case Subcommand.Download:
                    _cloudFileSystem.File.Download(
                        arguments.Source,
                        arguments.Destination,
                        arguments.Overwrite
                    );
                break;

                case Subcommand.Upload:
                    _cloudFileSystem.File.Upload(
                        arguments.Source,
                        arguments.Destination,
                        arguments.Overwrite
                    );
                break;

                case Subcommand.Exists:
                    var exists = _cloudFileSystem.File.Exists(
                        arguments.File
                    );
					// Existence maps to status 1, matching the printed True or False.
					result = exists ? 1 : 0;

					_log?.Debug($"result: {exists}");
					Console.Write(exists);
                break;

                case Subcommand.Delete:
                    _cloudFileSystem.File.Delete(
                        arguments.File
                    );
                break;

                case Subcommand.GetInfo:
                    var info = _cloudFileSystem.File.GetInfo(
                        arguments.File
                    );

					_log?.Debug("result:");
					_log?.Debug(info.CreationTimeUtc);
					_log?.Debug(info.FullName);
					_log?.Debug(info.Length);

					// Three values are printed, the last without a trailing newline.
					Console.WriteLine(info.CreationTimeUtc);
                    Console.WriteLine(info.FullName);
                    Console.Write(info.Length);
                break;

                case Subcommand.ReadBytes:
                    // Bytes are printed as base64 so binary content survives text output; for
                    // example the two bytes 0x41 0x42 print as QUI=.
                    var readBytes = Convert.ToBase64String(_cloudFileSystem.File.ReadAllBytes(
                        arguments.File
                    ));
					_log?.Debug("result: " + readBytes);

					Console.Write(readBytes);
                break;

                case Subcommand.ReadText:
                    string readText;

					// With no Encoding given, the overload without one is used, leaving the choice
					// to the filesystem.
					if (arguments.Encoding == null)
						readText = _cloudFileSystem.File.ReadAllText(
							arguments.File
						);
					else
						readText = _cloudFileSystem.File.ReadAllText(
							arguments.File,
							arguments.Encoding
						);

					_log?.Debug("result: " + readText);

					Console.Write(readText);
                break;

                case Subcommand.WriteBytes:
                    // Contents must be base64, the same form ReadBytes prints; invalid text makes
                    // FromBase64String throw a FormatException, which Main logs as unhandled and
                    // turns into -1.
                    var writeBytes = Convert.FromBase64String(arguments.Contents);
                    _cloudFileSystem.File.WriteAllBytes(
                        arguments.File,
                        writeBytes
                    );
				break;

                case Subcommand.WriteText:
                    // Same Encoding rule as ReadText: omitted means the overload without one.
                    if (arguments.Encoding == null)
                        _cloudFileSystem.File.WriteAllText(
                            arguments.File,
                            arguments.Contents
                        );
                    else
                        _cloudFileSystem.File.WriteAllText(
                            arguments.File,
                            arguments.Contents,
                            arguments.Encoding
                        );
				break;
                // Reached only by a subcommand that passed the File check above.
                default:
                    throw new ArgumentException($"unrecognized subcommand:{arguments.Subcommand}");
            }

            return result;
        }

        /// <summary>
        /// Null and empty both count as missing; the error names the parameter.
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
