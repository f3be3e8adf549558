// Stand-in del API Azure StorageClient 1.x (Microsoft.WindowsAzure, Microsoft.WindowsAzure.StorageClient),
// que no se sirve: solo los miembros que llama DataUtils, que pasan el trabajo a Azure.Storage.Blobs
// (aqui contra Azurite). Ver README.
using Azure.Storage.Blobs;
using Microsoft.WindowsAzure.StorageClient;
using System;
using System.IO;
using System.Threading;

namespace Microsoft.WindowsAzure
{
    public sealed class CloudStorageAccount
    {
        internal readonly BlobServiceClient Service;

        private CloudStorageAccount(BlobServiceClient service)
        {
            Service = service;
        }

        //La cadena se valida al crear el cliente de blobs
        public static CloudStorageAccount Parse(string connectionString)
        {
            return new CloudStorageAccount(new BlobServiceClient(connectionString));
        }
    }
}

namespace Microsoft.WindowsAzure.StorageClient
{
    public static class CloudStorageAccountStorageClientExtensions
    {
        public static CloudBlobClient CreateCloudBlobClient(this CloudStorageAccount account)
        {
            return new CloudBlobClient(account.Service);
        }
    }

    public sealed class CloudBlobClient
    {
        internal readonly BlobServiceClient Service;

        internal CloudBlobClient(BlobServiceClient service)
        {
            Service = service;
        }
    }

    public sealed class BlobRequestOptions
    {
        public TimeSpan? Timeout { get; set; }
    }

    public sealed class CloudBlob
    {
        private readonly BlobClient _blob;

        //blobAddress: URL completa del blob o "contenedor/blob" relativo a la cuenta.
        public CloudBlob(string blobAddress, CloudBlobClient serviceClient)
        {
            string _account = serviceClient.Service.Uri.AbsoluteUri.TrimEnd('/');
            string _path = Uri.UnescapeDataString(blobAddress.StartsWith(_account, StringComparison.OrdinalIgnoreCase)
                ? blobAddress.Substring(_account.Length) : blobAddress).TrimStart('/');
            int _slash = _path.IndexOf('/');
            _blob = serviceClient.Service.GetBlobContainerClient(_path.Substring(0, _slash)).GetBlobClient(_path.Substring(_slash + 1));
        }

        public void DownloadToStream(Stream target, BlobRequestOptions options)
        {
            using (CancellationTokenSource _timeout = new CancellationTokenSource(options?.Timeout ?? System.Threading.Timeout.InfiniteTimeSpan))
            {
                _blob.DownloadTo(target, _timeout.Token);
            }
        }
    }
}
