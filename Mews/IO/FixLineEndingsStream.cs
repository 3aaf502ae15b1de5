namespace Mews.IO
{
    using System;

    /// <summary>
    /// A <see cref="BufferStream"/> that ensures end of lines end with
    /// a carriage return followed by a line feed character.
    /// </summary>
    /// <example>
    /// <code language="c#" source="Examples\FixLineEndingsStreams.cs" region="Fix line endings/c#"/>
    /// </example>
    public sealed class FixLineEndingsStream : BufferStream
    {
        /// <summary>
        /// <c>true</c> if last read character was a carriage return, otherwise <c>false</c>.
        /// </summary>
        private bool lastReadWasCarriageReturn;

        /// <summary>
        /// <c>true</c> if last written character was a carriage return, otherwise <c>false</c>.
        /// </summary>
        private bool lastWrittenWasCarriageReturn;

        /// <summary>
        /// Initializes a new instance of the <see cref="FixLineEndingsStream"/> class.
        /// </summary>
        /// <param name="stream">
        /// The stream to wrap.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <para><paramref name="stream"/> is <c>null</c>.</para>
        /// </exception>
        public FixLineEndingsStream(System.IO.Stream stream)
            : this(stream, 1024)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FixLineEndingsStream"/> class.
        /// </summary>
        /// <param name="stream">
        /// The stream to wrap.
        /// </param>
        /// <param name="bufferSize">
        /// The size of the internal buffer.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <para><paramref name="stream"/> is <c>null</c>.</para>
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// <para><paramref name="bufferSize"/> is <c>0</c> or less.</para>
        /// </exception>
        public FixLineEndingsStream(System.IO.Stream stream, int bufferSize)
            : base(stream, bufferSize)
        {
        }

        /// <summary>
        /// Reads a given number of bytes from the stream into a buffer while ensuring
        /// that the lines end with <c>&lt;CR&gt;&lt;LF&gt;</c> line endings.
        /// </summary>
        /// <remarks>
        /// Reads bytes until buffer is filled, except that it will read at least one byte,
        /// if wrapped stream is open; returning zero means that the inner stream is
        /// reached the end of stream.
        /// </remarks>
        /// <param name="buffer">
        /// The target buffer to which the read data will be copied.
        /// </param>
        /// <param name="offset">
        /// The position within the buffer to which the first byte must be copied.
        /// </param>
        /// <param name="count">
        /// The number of bytes to copy.
        /// </param>
        /// <returns>
        /// The number of bytes actually read.
        /// </returns>
        /// <exception cref="ObjectDisposedException">
        /// The instance is disposed.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="buffer"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// <paramref name="offset"/> or <paramref name="count"/> is negative.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// <paramref name="buffer"/> does not define a valid range for
        /// <paramref name="offset"/> and <paramref name="count"/>. This can be
        /// caused by huge <paramref name="offset"/> or <paramref name="count"/>
        /// values.
        /// </exception>
        public sealed override int Read(byte[] buffer, int offset, int count)
        {
            this.AssertNotDisposed();
            BufferHelper.AssertValidRange(buffer, "buffer", offset, "offset", count, "count");

            var readBuffer = this.ReadBuffer;

            int bufferIndex = offset;
            int bufferEnd = offset + count;
            while (bufferIndex < bufferEnd && (readBuffer.Index < readBuffer.Count || (bufferIndex == offset && this.IsMoreOriginalDataAvailable(readBuffer))))
            {
                byte character = readBuffer[readBuffer.Index];
                // A carriage return was already output, so a line feed must follow: a real one is
                // consumed, otherwise one is inserted without consuming the byte.
                if (this.lastReadWasCarriageReturn)
                {
                    // End of line is CRLF or CR, but not A CRLF CR or A CR CRLF.
                    if (character == '\n')
                    {
                        readBuffer.Index++;
                    }
                    else
                    {
                        character = (byte)'\n';
                    }

                    this.lastReadWasCarriageReturn = false;
                }
                else
                {
                    switch (character)
                    {
                        case (byte)'\r':
                            readBuffer.Index++;
                            this.lastReadWasCarriageReturn = true;
                            break;
                        case (byte)'\n':
                            // A bare line feed is not consumed; a carriage return is output first
                            // and the line feed is handled on the next pass.
                            character = (byte)'\r';
                            this.lastReadWasCarriageReturn = true;
                            break;
                        default:
                            readBuffer.Index++;
                            break;
                    }
                }

                buffer[bufferIndex++] = character;
            }

            return bufferIndex - offset;
        }

        /// <summary>
        /// Reads a sequence of bytes from a buffer while ensuring
        /// that the lines end with <c>&lt;CR&gt;&lt;LF&gt;</c> line endings.
        /// </summary>
        /// <param name="buffer">
        /// The source buffer containing the text to be written.
        /// </param>
        /// <param name="offset">
        /// The position within the buffer from which the first byte must be read.
        /// </param>
        /// <param name="count">
        /// The number of bytes to write.
        /// </param>
        /// <exception cref="ObjectDisposedException">
        /// The instance is disposed.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="buffer"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// <paramref name="offset"/> or <paramref name="count"/> is negative.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// <paramref name="buffer"/> does not define a valid range for
        /// <paramref name="offset"/> and <paramref name="count"/>. This can be
        /// caused by huge <paramref name="offset"/> or <paramref name="count"/>
        /// values.
        /// </exception>
        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            this.AssertNotDisposed();
            BufferHelper.AssertValidRange(buffer, "buffer", offset, "offset", count, "count");

            var writeBuffer = this.WriteBuffer;

            int bufferEnd = offset + count;
            while (offset < bufferEnd && (writeBuffer.Count < writeBuffer.Capacity || writeBuffer.Flush()))
            {
                byte character = buffer[offset];
                // Writing follows the same rules as reading, so a carriage return alone or a line
                // feed alone both become a carriage return and line feed.
                if (this.lastWrittenWasCarriageReturn)
                {
                    // End of line is CRLF or CR, but not A CRLF CR or A CR CRLF.
                    if (character == '\n')
                    {
                        offset++;
                    }
                    else
                    {
                        character = (byte)'\n';
                    }

                    this.lastWrittenWasCarriageReturn = false;
                }
                else
                {
                    switch (character)
                    {
                        case (byte)'\r':
                            offset++;
                            this.lastWrittenWasCarriageReturn = true;
                            break;
                        case (byte)'\n':
                            // The line feed stays at offset so the next pass writes it after the
                            // inserted carriage return.
                            character = (byte)'\r';
                            this.lastWrittenWasCarriageReturn = true;
                            break;
                        default:
                            offset++;
                            break;
                    }
                }

                writeBuffer[writeBuffer.Count++] = character;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FixLineEndingsStream"/> class
        /// based on another <see cref="FixLineEndingsStream"/>.
        /// </summary>
        /// <param name="readBuffer">
        /// The read buffer of the other <see cref="FixLineEndingsStream"/>.
        /// </param>
        /// <param name="writeBuffer">
        /// The write buffer of the other <see cref="FixLineEndingsStream"/>.
        /// </param>
        internal FixLineEndingsStream(ReadBuffer readBuffer, WriteBuffer writeBuffer)
            : base(readBuffer, writeBuffer)
        {
        }

        /// <summary>
        /// Flushes all data and disposes of the managed and unmanaged resources held by this instance.
        /// </summary>
        /// <remarks>
        /// <para>
        /// A pending line feed is written if <paramref name="disposing"/> is <c>true</c>,
        /// this instance was not disposed before and the last written character was a
        /// carriage return. The base class <see cref="BufferStream"/> is disposed by calling its
        /// <see cref="BufferStream.Dispose(bool)"/> procedure.
        /// </para>
        /// </remarks>
        /// <param name="disposing">
        /// <c>true</c> to indicate that the instance has to be disposed, <c>false</c> otherwise.
        /// </param>
        protected sealed override void Dispose(bool disposing)
        {
            try
            {
                // A carriage return as the last written byte still lacks its line feed, which is
                // added before the base class flushes.
                if (disposing && !this.IsDisposed && this.lastWrittenWasCarriageReturn)
                {
                    var writeBuffer = this.WriteBuffer;
                    // If the buffer is full and flushing fails, the line feed is dropped rather
                    // than breaking dispose.
                    if (writeBuffer.Count < writeBuffer.Capacity || writeBuffer.Flush())
                    {
                        writeBuffer[writeBuffer.Count++] = (byte)'\n';
                    }
                }
            }
            catch
            {
                // Don't break dispose.
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Returns <c>true</c> if more data was postponed or read into the internal
        /// buffer from the inner stream.
        /// </summary>
        /// <param name="readBuffer">
        /// Read buffer.
        /// </param>
        /// <returns>
        /// <c>true</c> if more data was read. <c>false</c> if end of stream has been reached.
        /// </returns>
        private bool IsMoreOriginalDataAvailable(ReadBuffer readBuffer)
        {
            if (readBuffer.Fill())
            {
                return true;
            }

            if (this.lastReadWasCarriageReturn)
            {
                // At end of stream after a carriage return, a single line feed is placed in the
                // read buffer so the last line still ends with both bytes.
                readBuffer[0] = (byte)'\n';
                readBuffer.Index = 0;
                readBuffer.Count = 1;
            }

            // Returns true only when the synthetic line feed was added; it is then read once, as
            // the flag is cleared in Read.
            return this.lastReadWasCarriageReturn;
        }
    }
}
