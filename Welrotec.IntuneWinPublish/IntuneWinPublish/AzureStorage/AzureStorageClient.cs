/*
 * Uploads a local file to an Azure blob URI as a block blob. The file is read whole into memory,
 * cut into numbered 4 MiB blocks, each block is put in turn, and the list of block ids is then
 * committed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Blob;

namespace IntuneWinPublish.AzureStorage
{
    internal class AzureStorageClient
    {
        /// <summary>
        /// Uploads the given file to the Azure storage file
        /// </summary>
        /// <param name="azureStorageUri">Azure Storage URI</param>
        /// <param name="filePath">Full Path and Filename of the file to be uploaded</param>
        /// <returns>Returns the Uri</returns>
        public static async Task<Uri> UploadFileToAzureStorageAsync(string azureStorageUri, string filePath)
        {
            // The whole file is loaded at once, so memory use grows with the file size.
            var fileContent = File.ReadAllBytes(filePath);
            var fileUri = new Uri(azureStorageUri);
            var blob = new CloudBlockBlob(fileUri);

            var blockIds = new HashSet<string>();
            // Each PutBlock call is synchronous and runs before the next one starts; only the
            // final commit is awaited.
            foreach (FileBlock block in GetFileBlocks(fileContent))
            {
                blob.PutBlock(block.Id, new MemoryStream(block.Content, true), null);
                blockIds.Add(block.Id);
            }

            // The blob holds no readable content until this block list is committed.
            await blob.PutBlockListAsync(blockIds);

            return blob.Uri;
        }

        private static IEnumerable<FileBlock> GetFileBlocks(byte[] fileContent)
        {
            var fileBlocks = new HashSet<FileBlock>();

            // An empty file yields no blocks, so the commit then sends an empty block list.
            if (fileContent.Length == 0)
            {
                return fileBlocks;
            }

            // 4 MiB per block.
            const int chunk = 4 * 1024 * 1024;
            var index = 0;

            int currentPosition = 0;
            int bytesToCopy = chunk;
            // Stops once a block shorter than chunk has been written or the end is reached. For
            // example, a 10 MiB file gives blocks of 4, 4 and 2 MiB with indexes 0, 1 and 2.
            while (bytesToCopy == chunk && currentPosition < fileContent.Length)
            {
                if (currentPosition + bytesToCopy > fileContent.Length)
                {
                    bytesToCopy = fileContent.Length - currentPosition;
                }

                var newFileChunk = new byte[bytesToCopy];
                Array.Copy(fileContent, currentPosition, newFileChunk, 0, bytesToCopy);
                // The id is the Base64 of the 4-byte index, so every id is 8 characters long;
                // Azure requires all block ids in a blob to have the same length.
                fileBlocks.Add(new FileBlock { Content = newFileChunk, Id = Convert.ToBase64String(BitConverter.GetBytes(index)) });

                currentPosition += bytesToCopy;
                index++;
            }

            return fileBlocks;
        }

        /// <summary>
        /// Pairs one chunk of bytes with its Base64 block id.
        /// </summary>
        private class FileBlock
        {
            internal string Id { get; set; }

            internal byte[] Content { get; set; }
        }
    }
}
