/*
 * Memory-backed stream that keeps everything written to it and uploads the whole buffer to a block
 * blob when it is disposed.
 */
using System.IO;
using garretec.cloud.io.Framework;
using Microsoft.Azure.Storage.Blob;

namespace garretec.cloud.io.Azure
{
    internal class AzureWriteStream : MemoryStream
    {
        private readonly CloudBlockBlob _cloudBlockBlob;
        private bool _disposed;
		
        public AzureWriteStream(CloudBlockBlob cloudBlockBlob)
        {
            _cloudBlockBlob = cloudBlockBlob;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                // Writes leave the position at the end, so rewinding makes the upload send the
                // full buffer; the flag keeps a second Dispose from uploading again.
                Position = 0;
                _cloudBlockBlob.UploadFromStream(this, null, new BlobRequestOptions { StoreBlobContentMD5 = false });
                _disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
