/*
 * Stores files, byte arrays and strings as block blobs in the account named by the
 * mScope.StorageConnectionString setting, and checks by URL whether a blob exists. Each public
 * upload wraps its input in a stream and passes it to the private upload, which resolves the
 * container, creates it if it is absent and returns the blob's URI. The connection string is read
 * and parsed again on every call.
 */
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using System;
using System.IO;

namespace mScope.Process
{
    public static class AzureBlob
    {
        static string Storage => SELRIVEX.Communication.DefaultConfig.GetConfigValue("mScope.StorageConnectionString");
        /// <summary>
        /// The configured account's blob endpoint without its scheme, e.g.
        /// account.blob.core.windows.net.
        /// </summary>
        public static string azureAccount => CloudStorageAccount.Parse(Storage).BlobEndpoint.GetComponents(UriComponents.HostAndPort | UriComponents.Path, UriFormat.UriEscaped).TrimEnd('/');
        static string upload(Stream source, string targetPath, string container)
        {
            var client = CloudStorageAccount.Parse(Storage).CreateCloudBlobClient();
            // Container name and blob path are both lowercased, so "Reports" and "reports" reach
            // the same container and a path "A/B.zip" is stored as "a/b.zip".
            var cont = client.GetContainerReference(container.ToLower());

            // Permissions are set only when this call created the container; an existing container
            // keeps its access level.
            if (cont.CreateIfNotExists())
                cont.SetPermissions(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Off });

            targetPath = targetPath.ToLower();

            var blob = cont.GetBlockBlobReference(targetPath);

            blob.UploadFromStream(source);

            return blob.Uri.ToString();

        }
        public static string Upload(string sourceFile, string targetPath, string container)
        {
            using (Stream source = new FileStream(sourceFile, FileMode.Open, FileAccess.Read))
                return upload(source, targetPath, container);
        }

        public static string Upload(byte[] source, string targetPath, string container)
        {
            using (Stream ss = new MemoryStream(source))
                return upload(ss, targetPath, container);

        }

        public static string uploadString(string source, string targetPath, string container)
        {
            // A null string uploads an empty blob; text is stored as UTF-8.
            using (Stream ss = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(source ?? "")))
                return upload(ss, targetPath, container);

        }

        /// <summary>
        /// Determines if a blob at the specified root exists; a failed check throws.
        /// </summary>
        /// <param name="url">Fully qualified url: https://account.blob.core.windows.net/container/path.ext</param>
        public static bool blobExists( string url )
        {
            var client = CloudStorageAccount.Parse(Storage).CreateCloudBlobClient();
            try {
                // Only a 404 from this lookup turns into false; other storage errors propagate.
                var blob = client.GetBlobReferenceFromServer(new Uri(url));
                return blob.Exists();
            } catch (StorageException e) when (e.RequestInformation?.HttpStatusCode == 404) {
                return false;
            }

        }
    }
}
