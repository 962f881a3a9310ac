/*
 * Writes files as parts of an Open Packaging Conventions package into a caller-supplied stream.
 * Parts are added one by one, and the package is finalized into the stream only when Dispose
 * closes it.
 */
using System;
using System.IO;
using System.IO.Packaging;

namespace X2View.Domain.Utilities
{
    internal class ZipArchive : IDisposable
    {
        private readonly Package package;

        /// <summary>
        /// FileMode.Create starts a new package in the stream, so the stream must be readable,
        /// writable and seekable.
        /// </summary>
        public ZipArchive(Stream outStream)
        {
            package = Package.Open(outStream, FileMode.Create, FileAccess.ReadWrite);
        }

        public void AddFile(Stream fileDataStream, string contentType, Uri fileUri)
        {
            var part = package.CreatePart(fileUri, contentType, CompressionOption.Normal);
            fileDataStream.CopyTo(part.GetStream());
        }

        public void AddFile(byte[] fileData, string contentType, string filePath)
        {
            // CreatePartUri turns a relative path such as "data/a.xml" into the part name
            // "/data/a.xml".
            var partUri = PackUriHelper.CreatePartUri(new Uri(filePath, UriKind.Relative));
            using (var dataStream = new MemoryStream(fileData))
            {
                AddFile(dataStream, contentType, partUri);
            }
        }

        public void Dispose()
        {
            package.Close();
        }
    }
}
