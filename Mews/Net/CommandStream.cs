/*
 * Buffers a command in memory and sends it when disposed. Write only appends to the buffer;
 * Dispose adds the dot-stuffing and line endings, then writes and flushes everything to the
 * connection at once. A null connection marks the disposed state, so later writes fail through
 * AssertNotDisposed, and a second Dispose sends nothing.
 */
using System;
using System.IO;
using Mews.IO;

namespace Mews.Net
{
    /// <summary>
    /// Collects one command and sends it when disposed: a single-line command ends with CRLF; the
    /// data of a multi-line one is dot-stuffed and ends with a line holding a dot.
    /// </summary>
    public sealed class CommandStream : NonSeekableStream
    {
        private readonly bool isMultiline;
        private Stream connection;
        private MemoryStream command = new MemoryStream();

        internal CommandStream(Stream connection, bool isMultiline)
        {
            this.connection = connection;
            this.isMultiline = isMultiline;
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return !this.IsDisposed; }
        }

        protected override bool IsDisposed
        {
            get { return this.connection == null; }
        }

        public override void Flush()
        {
            this.AssertNotDisposed();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            this.AssertNotDisposed();
            this.command.Write(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && !this.IsDisposed)
                {
                    var bytes = this.command.ToArray();
                    // The 5 extra bytes cover the CRLF and ".\r\n" that may be added.
                    var output = new MemoryStream(bytes.Length + 5);
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        // A dot that starts a data line is doubled, so ".x\r\n" goes out as
                        // "..x\r\n" and a data line holding only "." is not taken as the end.
                        if (this.isMultiline && bytes[i] == '.' && (i == 0 || bytes[i - 1] == '\n'))
                        {
                            output.WriteByte((byte)'.');
                        }

                        output.WriteByte(bytes[i]);
                    }

                    // A single-line command always gets CRLF, so "GROUP a" becomes "GROUP a\r\n";
                    // multi-line data gets one only if it does not end in LF: "a\r\n" and "a" both
                    // end as "a\r\n.\r\n", and empty data as "\r\n.\r\n".
                    if (!this.isMultiline || bytes.Length == 0 || bytes[bytes.Length - 1] != '\n')
                    {
                        output.Write(new[] { (byte)'\r', (byte)'\n' }, 0, 2);
                    }

                    if (this.isMultiline)
                    {
                        output.Write(new[] { (byte)'.', (byte)'\r', (byte)'\n' }, 0, 3);
                    }

                    // GetBuffer avoids a copy; the length limits the write to the bytes written,
                    // not the buffer's capacity.
                    this.connection.Write(output.GetBuffer(), 0, (int)output.Length);
                    this.connection.Flush();
                }
            }
            finally
            {
                // Done in finally, so even when the write fails the stream counts as disposed and
                // the command is not sent again.
                this.connection = null;
                this.command = null;
                base.Dispose(disposing);
            }
        }
    }
}
