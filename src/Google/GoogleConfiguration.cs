/*
 * Empty settings types for Google, handed to the cloud filesystem factory.
 */
namespace garretec.cloud.io.Google
{
    public class NullGoogleConfiguration : GoogleConfiguration { }

    public class GoogleConfiguration
    {
        public GoogleConfiguration()
        {
        }
    }
}
