namespace garretec.cloud.io.AmazonS3
{
    /// <summary>
    /// Stub for configuration, if user provides no config.
    /// </summary>
    public class NullS3Configuration : S3Configuration
    {
        /// <summary>
        /// Stub for configuration, if user provides no config.
        /// </summary>
        public NullS3Configuration()
        {
        }

    }
}
