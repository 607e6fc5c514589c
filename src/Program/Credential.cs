/*
 * Fills in credentials for the one cloud a path belongs to, checked as S3, then Azure, then
 * Google, asking on the console for any value the arguments lack and writing the answers back into
 * the arguments object. The resulting credential and configuration are handed to that provider's
 * part of the shared filesystem, so later operations on it use them. A path matching none of the
 * three changes nothing.
 */
using System;
using garretec.cloud.io;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Google;

namespace garretec.cloud.io.Program
{
    static class Credential
    {
        public static void Assign(
            string path,
            Arguments arguments,
            Cloud.ICloudFileSystem variableFileSystem
        )
        {
            if (garretec.cloud.io.AmazonS3.S3Util.IsS3(path))
            {
                if (string.IsNullOrEmpty(arguments.S3AccessKey))
                {
                    // Prompts go to standard output and answers come from standard input.
                    Console.Write("Input S3AccessKey: ");
                    arguments.S3AccessKey = Console.ReadLine();
                }

                if (string.IsNullOrEmpty(arguments.S3SecretKey))
                {
                    Console.Write("Input S3SecretKey: ");
                    arguments.S3SecretKey = Console.ReadLine();
                }

                // The service URL overrides the default configuration only when given.
                var config = new S3Configuration();

                if (!string.IsNullOrEmpty(arguments.S3ServiceUrl))
                    config.ServiceUrl = arguments.S3ServiceUrl;

                var credential = new S3Credential
                {
                    AccessKey = arguments.S3AccessKey,
                    SecretKey = arguments.S3SecretKey
                };


                variableFileSystem.S3FileSystem.Credentials(
                    credential,
                    config
                );
            }
            else if (AzureUtil.IsAzure(path))
            {
                if (string.IsNullOrEmpty(arguments.AzAccountName) &&
                    string.IsNullOrEmpty(arguments.AzSasUri))
                {
                    Console.Write("Input AzAccounName or AzSasUri: ");
                    string tempAnswer = Console.ReadLine() ?? "";
                    if (tempAnswer.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                        tempAnswer.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    {
                        arguments.AzSasUri = tempAnswer;
                    }
                    else
                    {
                        arguments.AzAccountName = tempAnswer;
                    }
                }

                // An account key is asked for only when no SAS URI is set.
                if (string.IsNullOrEmpty(arguments.AzSasUri))
                {
                    if (string.IsNullOrEmpty(arguments.AzAccountKey))
                    {
                        Console.Write("Input AzAccountKey: ");
                        arguments.AzAccountKey = Console.ReadLine();
                    }
                }

                var credential = new AzureCredential
                {
                    AccountName = arguments.AzAccountName,
                    AccountKey = arguments.AzAccountKey,
                    AzureSasUri = arguments.AzSasUri
                };

                // Stays null unless an endpoint suffix was given.
                AzureConfiguration? config = null;

                if (!string.IsNullOrEmpty(arguments.AzEndpointSuffix))
                    config = new AzureConfiguration
                    {
                        EndpointSuffix = arguments.AzEndpointSuffix
                    };

                variableFileSystem.AzureFileSystem.Credentials(
                    credential,
                    config
                );
            }
            else if (GoogleUtil.IsGoogle(path))
            {
                if (string.IsNullOrEmpty(arguments.GoCredFile))
                {
                    Console.Write("Input GoCredFile: ");
                    arguments.GoCredFile = Console.ReadLine();
                    // Only a typed-in path has environment variables expanded, e.g.
                    // %TEMP%\cred.json; a path given on the command line is used as is.
                    if (arguments.GoCredFile != null)
                        arguments.GoCredFile = Environment.ExpandEnvironmentVariables(arguments.GoCredFile);
                }

                // A mem: prefix reads the JSON from a named shared-memory map instead of a disk
                // file; null is turned into an empty path first.
                var fromFile = MemFile.ReadAllTextFrom(arguments.GoCredFile ?? "");

                var credential = new GoogleCredential
                {
                    CredentialsJson = fromFile
                };

                variableFileSystem.GoogleFileSystem.Credentials(
                    credential
                );
            }
        }
    }
}
