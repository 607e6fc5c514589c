/*
 * Offers one file API across S3, Azure, Google and local Windows files, dispatching every call
 * through Route on one of its path arguments. Route checks S3, Azure, then Google and otherwise
 * uses the Windows file backend, so local paths need no special handling. The Credentials
 * overloads forward to the matching provider's file object; nothing else is held.
 */
using garretec.cloud.io.Azure;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Google;
using garretec.cloud.io.Win;
using System.IO;

namespace garretec.cloud.io.Cloud
{
	public class CloudFile : ICloudFile, IFile
	{
		private readonly IAzureFile _azureFile;
		private readonly IGoogleFile _googleFile;
		private readonly IS3File _s3File;
		private readonly IWinFile _winFile;

		public CloudFile(IS3File s3File, IAzureFile azureFile, IGoogleFile googleFile, IWinFile winFile)
		{
			_s3File = s3File;
			_azureFile = azureFile;
			_googleFile = googleFile;
			_winFile = winFile;
		}

		public void Credentials(S3Credential credential, S3Configuration configuration = null)
		{
			_s3File.Credentials(credential, configuration);
		}

		public void Credentials(AzureCredential credential, AzureConfiguration configuration = null)
		{
			_azureFile.Credentials(credential, configuration);
		}

		public void Credentials(GoogleCredential credential, GoogleConfiguration configuration = null)
		{
			_googleFile.Credentials(credential, configuration);
		}

		/// <summary>
		/// The first matching test wins; everything else, including relative local paths, goes to
		/// the Windows file backend.
		/// </summary>
		private IFile Route(string path)
		{
			if (S3Util.IsS3(path)) return _s3File;

			if (AzureUtil.IsAzure(path)) return _azureFile;

			if (GoogleUtil.IsGoogle(path)) return _googleFile;

			return _winFile;
		}

		/// <summary>
		/// Routed by the source only, so a copy between two different clouds is handled by the
		/// source's backend.
		/// </summary>
		public void Copy(string sourceFileName, string destFileName, bool overwrite)
		{
			Route(sourceFileName).Copy(sourceFileName, destFileName, overwrite);
		}

		public void Download(string sourceFileName, string destFileName, bool overwrite)
		{
			Route(sourceFileName).Download(sourceFileName, destFileName, overwrite);
		}

		/// <summary>
		/// Upload is routed by the destination, unlike Copy and Download, which use the source: for
		/// a local source and an S3 destination, the S3 file object receives the call and reads the
		/// local file.
		/// </summary>
		public void Upload(string sourceFileName, string destFileName, bool overwrite)
		{
			Route(destFileName).Upload(sourceFileName, destFileName, overwrite);
		}

		public Stream CreateWriteFileStream(string path)
		{
			return Route(path).CreateWriteFileStream(path);
		}

		public Stream OpenReadFileStream(string path)
		{
			return Route(path).OpenReadFileStream(path);
		}

		public bool Exists(string path)
		{
			return Route(path).Exists(path);
		}

		public void Delete(string path)
		{
			Route(path).Delete(path);
		}

		public FileAttributes GetAttributes(string fileName)
		{
			return Route(fileName).GetAttributes(fileName);
		}

		public void SetAttributes(string fileName, FileAttributes fileAttributes)
		{
			Route(fileName).SetAttributes(fileName, fileAttributes);
		}

		public FsFileInfo GetInfo(string fileName)
		{
			return Route(fileName).GetInfo(fileName);
		}

		public byte[] ReadAllBytes(string path)
		{
			return Route(path).ReadAllBytes(path);
		}

		public string ReadAllText(string path)
		{
			return Route(path).ReadAllText(path);
		}

		public string ReadAllText(string path, System.Text.Encoding encoding)
		{
			return Route(path).ReadAllText(path, encoding);
		}

		public void WriteAllBytes(string path, byte[] bytes)
		{
			Route(path).WriteAllBytes(path, bytes);
		}

		public void WriteAllText(string path, string contents)
		{
			Route(path).WriteAllText(path, contents);
		}

		public void WriteAllText(string path, string contents, System.Text.Encoding encoding)
		{
			Route(path).WriteAllText(path, contents, encoding);
		}
	}
}
