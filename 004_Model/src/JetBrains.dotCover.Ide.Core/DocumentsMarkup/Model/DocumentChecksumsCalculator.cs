/*
 * Hashes a document's text as the bytes it encodes to in the document's own encoding, preamble
 * included. Checksum streams the buffer through an EncodedBufferStream and compares the algorithm
 * id against the known MD5, SHA-1 and SHA-256 ids to pick the hash. Subclasses can change which
 * buffer is hashed by overriding the virtual buffer hook.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using JetBrains.DocumentModel;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.ProjectModel;
using JetBrains.Text;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
    [SolutionComponent]
    public class DocumentChecksumsCalculator : IDocumentChecksumsCalculator
    {
        public byte[] Checksum(IDocument document, Guid algorithmId)
        {
            // The stream is built before the id is checked, and each call gets a fresh stream
            // because the stream is forward-only.
            var documentStream = new EncodedBufferStream(GetDocumentBufferForChecksumCalculation(document), document.Encoding);

            if (algorithmId == KnownDocumentChecksumAlgorithmIds.MD5)
            {
                return MD5(documentStream);
            }
            if (algorithmId == KnownDocumentChecksumAlgorithmIds.SHA1)
            {
                return SHA1(documentStream);
            }
            if (algorithmId == KnownDocumentChecksumAlgorithmIds.SHA256)
            {
                return SHA256(documentStream);
            }

            // Any id other than the three known ones throws, including Guid.Empty.
            throw new ApplicationException($"Unknown document checksum algorithm Id: {algorithmId}");
        }

        private static byte[] MD5(Stream documentStream)
        {
            // Each call creates and disposes its own hash object, so concurrent checksums share no
            // hashing state.
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return md5.ComputeHash(documentStream);
            }
        }

        private static byte[] SHA1(Stream documentStream)
        {
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                return sha1.ComputeHash(documentStream);
            }
        }

        private static byte[] SHA256(Stream documentStream)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                return sha256.ComputeHash(documentStream);
            }
        }
        
        /// <summary>
        /// Default hashes the live document buffer; an override can supply different text, such as
        /// a normalised copy.
        /// </summary>
        protected virtual IBuffer GetDocumentBufferForChecksumCalculation(IDocument document)
        {
            return document.Buffer;
        }
    }
}
