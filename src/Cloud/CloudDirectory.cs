/*
 * Presents one directory API over S3, Azure, Google and local Windows storage by choosing a
 * backend for each call from its path. Each operation hands the path to Route, which tests S3,
 * then Azure, then Google, falls back to the Windows directory, and then forwards the call with
 * its arguments unchanged. The Credentials overloads pass straight through to the matching
 * provider's directory and hold no state here.
 */
using System.Collections.Generic;
using System.IO;
using garretec.cloud.io.Azure;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Google;
using garretec.cloud.io.Win;

namespace garretec.cloud.io.Cloud
{
	public class CloudDirectory : ICloudDirectory, IDirectory
	{
		private readonly IAzureDirectory _azureDirectory;
		private readonly IGoogleDirectory _googleDirectory;
		private readonly IS3Directory _s3Directory;
		private readonly IWinDirectory _winDirectory;

		/// <summary>
		/// No argument is checked for null; a missing backend only fails once a routed call reaches
		/// it.
		/// </summary>
		public CloudDirectory(IS3Directory s3Directory, IAzureDirectory azureDirectory, IGoogleDirectory googleDirectory,
			IWinDirectory winDirectory)
		{
			_s3Directory = s3Directory;
			_azureDirectory = azureDirectory;
			_googleDirectory = googleDirectory;
			_winDirectory = winDirectory;
		}

		/// <summary>
		/// The configuration may be null; the S3 directory decides what that means.
		/// </summary>
		public void Credentials(S3Credential credential, S3Configuration configuration = null)
		{
			_s3Directory.Credentials(credential, configuration);
		}

		public void Credentials(AzureCredential credential, AzureConfiguration configuration = null)
		{
			_azureDirectory.Credentials(credential, configuration);
		}

		public void Credentials(GoogleCredential credential, GoogleConfiguration configuration = null)
		{
			_googleDirectory.Credentials(credential, configuration);
		}

		/// <summary>
		/// Order settles overlaps: a path that both S3Util and AzureUtil accept goes to S3. Any
		/// path no cloud test accepts, including a plain local path, goes to the Windows directory.
		/// </summary>
		private IDirectory Route(string path)
		{
			if (S3Util.IsS3(path)) return _s3Directory;

			if (AzureUtil.IsAzure(path)) return _azureDirectory;

			if (GoogleUtil.IsGoogle(path)) return _googleDirectory;

			return _winDirectory;
		}

		/// <summary>
		/// Only S3 paths get a region; Azure, Google and local paths return null without touching
		/// any backend.
		/// </summary>
		public string GetRegion(string path)
		{
			if (S3Util.IsS3(path)) return _s3Directory.GetRegion(path);

			return null;
		}

		public List<string> GetBuckets(string path)
		{
			return Route(path).GetBuckets(path);
		}

		/// <summary>
		/// Routed by the source path, since that names the storage being read; destPath is passed
		/// on untouched.
		/// </summary>
		public void Download(string sourcePath, string destPath)
		{
			Route(sourcePath).Download(sourcePath, destPath);
		}

		public void CreateDirectory(string path)
		{
			Route(path).CreateDirectory(path);
		}

		public void Delete(string path)
		{
			Route(path).Delete(path);
		}

		public void Delete(string path, bool recursive)
		{
			Route(path).Delete(path, recursive);
		}

		public bool Exists(string path)
		{
			return Route(path).Exists(path);
		}

		public string[] GetDirectories(string path)
		{
			return Route(path).GetDirectories(path);
		}

		public string[] GetDirectories(string path, string searchPattern)
		{
			return Route(path).GetDirectories(path, searchPattern);
		}

		public string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
		{
			return Route(path).GetDirectories(path, searchPattern, searchOption);
		}

		public string[] GetFiles(string path)
		{
			return Route(path).GetFiles(path);
		}

		public string[] GetFiles(string path, string searchPattern)
		{
			return Route(path).GetFiles(path, searchPattern);
		}

		public string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
		{
			return Route(path).GetFiles(path, searchPattern, searchOption);
		}

		public FileAttributes GetAttributes(string path)
		{
			return Route(path).GetAttributes(path);
		}

		public void SetAttributes(string path, FileAttributes fileAttributes)
		{
			Route(path).SetAttributes(path, fileAttributes);
		}

		public FsDirectoryInfo GetInfo(string path)
		{
			return Route(path).GetInfo(path);
		}
	}
}
