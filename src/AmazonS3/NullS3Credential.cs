namespace garretec.cloud.io.AmazonS3
{
    /// <summary>
    /// Stub for credential, if user provides no credential.
    /// </summary>
    public class NullS3Credential : S3Credential
    {
        /// <summary>
        /// Stub for credential, if user provides no credential.
        /// </summary>
        public NullS3Credential()
        {
        }
    }
}
