/*
 * Reads one server response from a connection stream. The constructor reads the first line and
 * splits it into words. It checks the first word against the success codes and asks the
 * isMultilineResponse callback whether body lines follow. Read then hands out those lines one at a
 * time, each with a leading dot removed and CRLF put back, until the line that holds only a dot.
 * Dispose reads whatever is left, so the connection is left at the next response. ReadLine serves
 * both steps, and a null connection field marks the stream as disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Mews.IO;

namespace Mews.Net
{
    /// <summary>
    /// One response: its first line, split into words, and for a multi-line response the lines
    /// that follow, dot-stuffing undone, up to the line that holds a single dot.
    /// </summary>
    public sealed class ResponseStream : NonSeekableStream
    {
        /// <summary>
        /// Because the split is capped at maxInitialLineWordCount, the last word keeps the rest of
        /// the line, spaces included.
        /// </summary>
        private readonly IList<string> initialLineWords;
        private Stream connection;
        /// <summary>
        /// The current body line, CRLF included; lineIndex counts how much of it was handed out.
        /// Starting empty at index 0 makes the first Read fetch a line.
        /// </summary>
        private byte[] line = new byte[0];
        private int lineIndex;
        /// <summary>
        /// True once the dot line was read, or from the start for a single-line response; Read then
        /// returns 0.
        /// </summary>
        private bool isAtEnd;

        /// <summary>
        /// Reads the first line; a code that is not a success code throws through throwOnError, or
        /// as an UnexpectedResponseException where that does not throw.
        /// </summary>
        internal ResponseStream(Stream connection, Encoding initialLineEncoding, int maxInitialLineWordCount, string[] successResponseCodes, Func<IList<string>, bool> isMultilineResponse, Action<IList<string>> throwOnError)
        {
            var initialLine = ReadLine(connection);
            if (initialLine == null)
            {
                throw new IOException("The connection was closed.");
            }

            // For example, "211 3 1 3 misc.test" with a cap of 4 gives "211", "3", "1", "3
            // misc.test".
            this.initialLineWords = initialLineEncoding.GetString(initialLine).Split(new[] { ' ' }, maxInitialLineWordCount, StringSplitOptions.RemoveEmptyEntries).ToList();
            // An empty line makes FirstOrDefault null, which is no success code, so it takes the
            // error path.
            if (!successResponseCodes.Contains(this.initialLineWords.FirstOrDefault()))
            {
                // throwOnError is meant to throw for error codes; any other unlisted code, such as
                // a 3xx, falls through to the next line.
                throwOnError(this.initialLineWords);
                throw new ExceptionHelper(this.initialLineWords).CreateException<UnexpectedResponseException>(null);
            }

            this.connection = connection;
            // A single-line response starts at its end, so the first Read returns 0.
            this.isAtEnd = !isMultilineResponse(this.initialLineWords);
        }

        public IList<string> InitialLineWords
        {
            get { return this.initialLineWords; }
        }

        public override bool CanRead
        {
            get { return !this.IsDisposed; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        protected override bool IsDisposed
        {
            get { return this.connection == null; }
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            this.AssertNotDisposed();
            BufferHelper.AssertValidRange(buffer, "buffer", offset, "offset", count, "count");
            // A line is fetched only when the current one is used up, so a Read never spans two
            // lines and may return fewer than count bytes.
            if (this.lineIndex == this.line.Length && !this.isAtEnd)
            {
                var next = ReadLine(this.connection);
                if (next == null)
                {
                    throw new IOException("The connection was closed.");
                }

                // Only a line of exactly one dot ends the body; ".." is a stuffed line.
                this.isAtEnd = next.Length == 1 && next[0] == '.';
                // The leading dot is dropped: "..x" gives ".x" plus CRLF, 3 - 1 + 2 = 4 bytes; an
                // empty line gives just CRLF.
                int start = next.Length > 0 && next[0] == '.' ? 1 : 0;
                this.line = this.isAtEnd ? new byte[0] : new byte[next.Length - start + 2];
                if (!this.isAtEnd)
                {
                    System.Buffer.BlockCopy(next, start, this.line, 0, next.Length - start);
                    this.line[this.line.Length - 2] = (byte)'\r';
                    this.line[this.line.Length - 1] = (byte)'\n';
                }

                this.lineIndex = 0;
            }

            // At the end, the line is empty and copied is 0, which marks the end of the stream.
            int copied = Math.Min(count, this.line.Length - this.lineIndex);
            System.Buffer.BlockCopy(this.line, this.lineIndex, buffer, offset, copied);
            this.lineIndex += copied;
            return copied;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads the rest of the response, so that the next one starts where it should.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && !this.IsDisposed)
                {
                    var buffer = new byte[1024];
                    // This loop ends at the dot line; a closed connection throws instead, and the
                    // finally block still marks the stream disposed.
                    while (this.Read(buffer, 0, buffer.Length) > 0)
                    {
                    }
                }
            }
            finally
            {
                // The connection is only let go, not closed; it stays with its owner for the next
                // response.
                this.connection = null;
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Returns the next line without its CRLF, or null at the end of the stream.
        /// </summary>
        internal static byte[] ReadLine(Stream stream)
        {
            var result = new MemoryStream(128);
            int b;
            // Reading byte by byte takes nothing past the LF from the connection.
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                result.WriteByte((byte)b);
            }

            // Null only when the stream ended before any byte; a last line with no LF is still
            // returned.
            if (b < 0 && result.Length == 0)
            {
                return null;
            }

            var bytes = result.ToArray();
            // Only a CR right before the LF is dropped, so a bare LF also ends a line.
            return bytes.Length > 0 && bytes[bytes.Length - 1] == '\r' ? bytes.Take(bytes.Length - 1).ToArray() : bytes;
        }
    }
}
