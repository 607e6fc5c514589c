namespace garretec.cloud.io.AmazonS3
{
    /// <summary>
    /// Configurations.
    /// </summary>
    public class S3Configuration
    {
        /// <summary>
        /// Configurations. Set ServiceUrl, ReadWriteTimeoutMs, TimeoutMs;
        /// </summary>
        public S3Configuration()
        {
            // These defaults apply to every instance, including NullS3Configuration, whose
            // constructor runs this one. 300000 ms is five minutes.
            ServiceUrl = "https://s3.amazonaws.com";
            // Both timeouts share the same five-minute default; either can be set on its own
            // afterwards.
            ReadWriteTimeoutMs = 300000;
            TimeoutMs = 300000;
        }
        
        /// <summary>
        /// ServiceUrl
        /// </summary>
        public string ServiceUrl { get; set; }
        
        /// <summary>
        /// ReadWriteTimeoutMs https://docs.microsoft.com/en-us/dotnet/api/system.net.http.httpclienthandler.readwritetimeoutmilliseconds?view=netcore-3.1
        /// </summary>
        public int ReadWriteTimeoutMs { get; set; }

        /// <summary>
        /// TimeoutMs https://docs.microsoft.com/en-us/dotnet/api/system.net.http.httpclienthandler.timeoutmilliseconds?view=netcore-3.1
        /// </summary>
        public int TimeoutMs { get; set; }
    }
}
