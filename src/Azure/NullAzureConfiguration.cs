/*
 * Subtype that adds nothing, so it carries the base Azure defaults unchanged.
 */
namespace garretec.cloud.io.Azure
{
	public class NullAzureConfiguration : AzureConfiguration
	{
		public NullAzureConfiguration()
		{
		}
	}
}
