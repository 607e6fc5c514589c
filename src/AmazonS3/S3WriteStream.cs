/*
 * Collects writes in memory and sends them to S3 as one object when the stream is disposed;
 * nothing is uploaded before that.
 */
using System.IO;
using Amazon.S3;
using Amazon.S3.Model;
using Nito.AsyncEx;

namespace garretec.cloud.io.AmazonS3
{
    internal class S3WriteStream : MemoryStream
    {
        private readonly string _bucket;
        private readonly AmazonS3Client _client;
        private readonly string _key;
        /// <summary>
        /// Set before the upload, so a second Dispose call does not send the object again.
        /// </summary>
        private bool _disposed;

        public S3WriteStream(AmazonS3Client client, string bucket, string key)
        {
            _client = client;
            _bucket = bucket;
            _key = key;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
                // Rewinds the stream so the upload reads from the first byte rather than from the
                // end where writing stopped.
                Position = 0;
                AsyncContext.Run(async () =>
                {
                    // AutoCloseStream false stops the SDK from disposing this stream during the
                    // put; base.Dispose runs afterwards.
                    await _client.PutObjectAsync(new PutObjectRequest { BucketName = _bucket, Key = _key, InputStream = this, AutoCloseStream = false });
                });
            }

            base.Dispose(disposing);
        }
    }
}
