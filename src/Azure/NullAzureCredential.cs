/*
 * Marker subtype: FixedCloudFileSystem treats an instance as no Azure credential and skips Azure.
 */
namespace garretec.cloud.io.Azure
{
	public class NullAzureCredential : AzureCredential
	{
		public NullAzureCredential()
		{
		}
	}
}
