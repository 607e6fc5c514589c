using garretec.cloud.io.Azure;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Google;
using garretec.cloud.io.Win;

namespace garretec.cloud.io.Cloud
{
	/// <summary> Represents a single cloud system.  Once it has been determined that a you're using one cloud over another we can hard wire which cloud provider we're using.
	/// We still need access to both the local and cloud provider regardless so we inject both however.</summary>
	public class FixedCloudFileSystem : IFileSystem
	{
		private readonly AzureCredential _azureCredential;
		private readonly IAzureFileSystem _azureFileSystem;
		private readonly GoogleCredential _googleCredential;
		private readonly IGoogleFileSystem _googleFileSystem;
		private readonly S3Credential _s3Credential;
		private readonly IS3FileSystem _s3FileSystem;
		private readonly IWinFileSystem _winFileSystem;
		private IFileSystem _fileSystem;

		public FixedCloudFileSystem(IWinFileSystem winFileSystem, IS3FileSystem s3FileSystem, IAzureFileSystem azureFileSystem,
			IGoogleFileSystem googleFileSystem, S3Credential s3Credential, AzureCredential azureCredential,
			GoogleCredential googleCredential)
		{
			_winFileSystem = winFileSystem;
			_s3FileSystem = s3FileSystem;
			_azureFileSystem = azureFileSystem;
			_googleFileSystem = googleFileSystem;

			_s3Credential = s3Credential;
			_azureCredential = azureCredential;
			_googleCredential = googleCredential;
			Initialize();
		}

		public void Credentials(S3Credential credential, S3Configuration configuration = null)
		{
			_s3FileSystem.Credentials(credential, configuration);
		}

		public void Credentials(AzureCredential credential, AzureConfiguration configuration = null)
		{
			_azureFileSystem.Credentials(credential, configuration);
		}

		public void Credentials(GoogleCredential credential, GoogleConfiguration configuration = null)
		{
			_googleFileSystem.Credentials(credential, configuration);
		}

		/// <summary>
		/// Picks the provider once, at construction: S3, then Google, then Azure, then local. This
		/// order differs from CloudFile, which tests Azure before Google. Later Credentials calls
		/// reach the providers but never change the choice.
		/// </summary>
		private void Initialize()
		{
			// A null reference is not a NullS3Credential, so a null credential also selects S3;
			// the same holds for Google and Azure below.
			if (_s3Credential is NullS3Credential == false)
			{
				_fileSystem = _s3FileSystem;
				return;
			}

			if (_googleCredential is NullGoogleCredential == false)
			{
				_fileSystem = _googleFileSystem;
				return;
			}

			if (_azureCredential is NullAzureCredential == false)
			{
				_fileSystem = _azureFileSystem;
				return;
			}

			_fileSystem = _winFileSystem;
		}

		public IDirectory Directory => _fileSystem.Directory;

		public IFile File => _fileSystem.File;

		public IPath Path => _fileSystem.Path;
	}
}
