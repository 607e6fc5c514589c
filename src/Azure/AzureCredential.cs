/*
 * Azure account name, key and SAS URI, plus a default container that starts empty, not null.
 */
namespace garretec.cloud.io.Azure
{
	public class AzureCredential
	{
		public AzureCredential()
		{
			DefaultContainer = "";
		}

		public string AccountName { get; set; }

		public string AccountKey { get; set; }

		public string AzureSasUri { get; set; }

		public string DefaultContainer { get; set; }
	}
}
