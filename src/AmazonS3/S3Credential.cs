/*
 * Plain settable holder for an access key, a secret key and a default bucket name.
 */
namespace garretec.cloud.io.AmazonS3
{
    public class S3Credential
    {
        public S3Credential()
        {
            // DefaultBucket starts empty rather than null, while both keys stay null until
            // assigned.
            DefaultBucket = "";
        }

        public string AccessKey { set; get; }
        public string SecretKey { set; get; }
        public string DefaultBucket { set; get; }
    }
}
