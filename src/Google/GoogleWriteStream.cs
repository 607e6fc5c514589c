/*
 * A memory stream that collects everything written to it and uploads it as one object to a bucket
 * when disposed.
 */
using System.IO;
using Google;
using Google.Cloud.Storage.V1;

namespace garretec.cloud.io.Google
{
    internal class GoogleWriteStream : MemoryStream
    {
        private readonly string _bucket;
        private readonly StorageClient _client;
        private readonly string _contentType;
        private readonly string _objectName;
        /// <summary>
        /// Stops a second Dispose from uploading the object again.
        /// </summary>
        private bool _disposed;

        public GoogleWriteStream(StorageClient client, string bucket, string objectName, string contentType) : base()
        {
            _client = client;
            _bucket = bucket;
            _objectName = objectName;
            _contentType = contentType;
        }

        protected override void Dispose(bool disposing)
        {
            // Only explicit disposal uploads; a call with disposing false goes straight to the
            // base.
            if (disposing)
            {
                if (!_disposed)
                {
                    // Rewinding makes the upload send the buffer from its first byte; the upload
                    // has no existence precondition and replaces any object with this name.
                    Position = 0;
                    try
                    {
                        _client.UploadObject(_bucket, _objectName, _contentType, this);
                    }
                    catch (System.ArgumentException ex)
                    {
                        throw new GoogleApiException("", "argexception", ex);
                    }
                    _disposed = true;
                }
            }
            base.Dispose(disposing);
        }
    }
}
