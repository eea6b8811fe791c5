/*
 * Presents a text buffer as a forward-only, read-only byte stream: the encoding's preamble
 * followed by the text encoded chunk by chunk. Hash functions can therefore read it without the
 * whole encoded text being built at once. Read fills the caller's array in three stages: the rest
 * of the preamble, leftover bytes from the previous chunk, then one newly encoded chunk.
 * myPosition counts bytes handed out, and myBufferPosition counts characters consumed. Seeking,
 * writing and Length throw.
 */
using System;
using System.IO;
using System.Text;
using JetBrains.Text;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
    internal class EncodedBufferStream : Stream
    {
        private readonly IBuffer myBuffer;
        private readonly Encoding myEncoding;
        /// <summary>
        /// One stateful encoder serves the whole stream, so state such as a pending surrogate half
        /// carries between Read calls.
        /// </summary>
        private readonly Encoder myEncoder;


        /// <summary>
        /// Bytes returned so far, preamble included. It doubles as the index into the preamble and
        /// as Position.
        /// </summary>
        private long myPosition;
        private int myBufferPosition;
        private char[] myTextBuffer;
        private byte[] myEncodedBuffer;
        /// <summary>
        /// Bytes at the tail of myEncodedBuffer not yet returned; they start at
        /// myEncodedBuffer.Length minus this value.
        /// </summary>
        private int myUnreadEncodedBytes;

        public EncodedBufferStream(IBuffer buffer, Encoding encoding)
        {
            myBuffer = buffer;
            myEncoding = encoding;
            myEncoder = encoding.GetEncoder();
        }


        public override void Flush()
        {
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            // These checks follow the usual Stream.Read argument contract.
            if (count < 0 || (buffer.Length - offset < count))
            {
                throw new ArgumentOutOfRangeException("count");
            }

            var preambleBytes = myEncoding.GetPreamble();
            var totalBytesRead = 0;
            // This is valid only because the preamble bytes are the first ones counted in
            // myPosition. For example, with a 3-byte UTF-8 preamble and count 2, one Read returns
            // 2 preamble bytes and the next returns the third before any text.
            if (myPosition < preambleBytes.Length)
            {
                var bytesToReadFromPreambule = Math.Min(count, preambleBytes.Length - (int) myPosition);
                Array.Copy(preambleBytes, myPosition, buffer, offset, bytesToReadFromPreambule);
                totalBytesRead += bytesToReadFromPreambule;
                myPosition += bytesToReadFromPreambule;

                offset += bytesToReadFromPreambule;
                count -= bytesToReadFromPreambule;

            }

            if (count == 0)
            {
                return totalBytesRead; ;
            }

            // Leftovers must be drained before encoding more text, or bytes would come out of
            // order.
            if (myUnreadEncodedBytes > 0)
            {
                var bytesToReadFromEncodedBufferLeftovers = Math.Min(count, myUnreadEncodedBytes);
                Array.Copy(myEncodedBuffer, myEncodedBuffer.Length - myUnreadEncodedBytes, buffer, offset, bytesToReadFromEncodedBufferLeftovers);
                totalBytesRead += bytesToReadFromEncodedBufferLeftovers;
                myPosition += bytesToReadFromEncodedBufferLeftovers;
                myUnreadEncodedBytes -= bytesToReadFromEncodedBufferLeftovers;
                count -= bytesToReadFromEncodedBufferLeftovers;
                offset += bytesToReadFromEncodedBufferLeftovers;
            }

            if (count == 0)
            {
                return totalBytesRead; ;
            }

            // A chunk holds at most count characters, but one character can encode to several
            // bytes. For example, 4 characters of 3 bytes each make 12 bytes; 4 are returned and 8
            // are kept as leftovers. Once the text is used up this is 0, so Read returns 0 after
            // the preamble and leftovers are drained, which ends the stream.
            var toRepresent = Math.Min(count, myBuffer.Length - myBufferPosition);

            // The scratch character array is reused and only reallocated when a larger count
            // arrives.
            if (myTextBuffer == null || myTextBuffer.Length < count)
            {
                myTextBuffer = new char[count];
            }

            myBuffer.CopyTo(myBufferPosition, myTextBuffer, 0, toRepresent);
            myBufferPosition += toRepresent;

            // the encoder keeps a surrogate pair's first half that ends a chunk until the next one
            var flush = myBufferPosition == myBuffer.Length;
            // GetByteCount does not change the encoder's state, so sizing with the same flush flag
            // gives exactly the bytes GetBytes then writes.
            myEncodedBuffer = new byte[myEncoder.GetByteCount(myTextBuffer, 0, toRepresent, flush)];
            myEncoder.GetBytes(myTextBuffer, 0, toRepresent, myEncodedBuffer, 0, flush);

            var bytesToReadFromEncodedSourceBuffer = Math.Min(count, myEncodedBuffer.Length);
            Array.Copy(myEncodedBuffer, 0, buffer, offset, bytesToReadFromEncodedSourceBuffer);
            // Whatever did not fit the caller's count becomes leftovers for the next Read.
            myUnreadEncodedBytes = myEncodedBuffer.Length - bytesToReadFromEncodedSourceBuffer;
            totalBytesRead += bytesToReadFromEncodedSourceBuffer;
            myPosition += bytesToReadFromEncodedSourceBuffer;

            return totalBytesRead;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Reports bytes read so far; it cannot be set because the stream cannot move backwards.
        /// </summary>
        public override long Position
        {
            get { return myPosition; }
            set {throw new NotSupportedException(); }
        }
    }
}
