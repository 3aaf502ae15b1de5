namespace Mews.IO
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// A <see cref="BufferStream"/> that forwards the write operations
    /// to an inner stream when not writing to its internal buffer.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A <see cref="BufferStream"/> forwards read operations to an inner stream after reading
    /// data into its internal buffer or forwards write operations to an inner stream.
    /// </para>
    /// </remarks>
    /// <example>
    /// <code language="c#" source="Examples\FlowedStreams.cs" region="Encoding/Decoding RFC3676 Formatted Text/c#"/>
    /// </example>
    public abstract partial class BufferStream : NonSeekableStream
    {
        /// <summary>
        /// The wrapped stream.
        /// </summary>
        private Stream stream;

        /// <summary>
        /// Size of the internal buffer.
        /// </summary>
        private readonly int bufferSize;

        /// <summary>
        /// Internal buffer for reading.
        /// </summary>
        private ReadBuffer readBuffer;

        /// <summary>
        /// Internal buffer for writing.
        /// </summary>
        private WriteBuffer writeBuffer;

        /// <summary>
        /// Returns <c>true</c> if the stream supports reading.
        /// </summary>
        /// <value><c>true</c> if the stream support reading; otherwise, <c>false</c>.</value>
        /// <remarks>
        /// <para>
        /// Always <c>true</c>, unless no stream is being wrapped and the stream did not read data before.
        /// </para>
        /// </remarks>
        /// <exception cref="ObjectDisposedException">
        /// <para>The current instance is disposed.</para>
        /// </exception>
        public sealed override bool CanRead
        {
            get
            {
                // A stream built from another stream's buffers has no wrapped stream, so the
                // presence of a read buffer alone counts as readable.
                return this.readBuffer != null || (this.stream != null && this.stream.CanRead);
            }
        }

        /// <summary>
        /// Returns <c>true</c> if the stream supports writing.
        /// </summary>
        /// <value><c>true</c> if the stream support writing; otherwise, <c>false</c>.</value>
        /// <remarks>
        /// <para>
        /// Always <c>true</c>, unless no stream is being wrapped and the stream did not write data before.
        /// </para>
        /// </remarks>
        /// <exception cref="ObjectDisposedException">
        /// <para>The current instance is disposed.</para>
        /// </exception>
        public override bool CanWrite
        {
            get
            {
                // As with reading, a write buffer alone makes the stream writable even when no
                // stream is wrapped.
                return this.writeBuffer != null || (this.stream != null && this.stream.CanWrite);
            }
        }

        /// <summary>
        /// Flushes all data in the write buffer into the wrapped stream.
        /// </summary>
        /// <exception cref="ObjectDisposedException">
        /// <para>The current instance is disposed.</para>
        /// </exception>
        public override void Flush()
        {
            this.AssertNotDisposed();
            // Only the write buffer is flushed; the wrapped stream is never flushed here, so data
            // may still sit in its own buffers.
            if (this.writeBuffer != null)
            {
                this.writeBuffer.Flush();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BufferStream"/> class.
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
        internal BufferStream(Stream stream, int bufferSize)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            if (bufferSize <= 0)
            {
                throw new ArgumentOutOfRangeException("bufferSize", "Positive number required.");
            }

            // Buffers are not created here; bufferSize is kept so they can be made later with this
            // size.
            this.stream = stream;
            this.bufferSize = bufferSize;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BufferStream"/> class
        /// based on another <see cref="BufferStream"/>.
        /// </summary>
        /// <param name="readBuffer">
        /// The read buffer of the other <see cref="BufferStream"/>.
        /// </param>
        /// <param name="writeBuffer">
        /// The write buffer of the other <see cref="BufferStream"/>.
        /// </param>
        internal BufferStream(ReadBuffer readBuffer, WriteBuffer writeBuffer)
        {
            // Both buffers are shared with the other stream, so either stream can change their
            // contents and counts.
            this.readBuffer = readBuffer;
            this.writeBuffer = writeBuffer;
        }

        /// <summary>
        /// Gets the read buffer, made over the wrapped stream on first use.
        /// </summary>
        internal ReadBuffer ReadBuffer
        {
            get
            {
                if (this.readBuffer == null)
                {
                    this.readBuffer = new ReadBuffer(this.stream, this.bufferSize);
                }

                return this.readBuffer;
            }
        }

        /// <summary>
        /// Gets the write buffer, made over the wrapped stream on first use.
        /// </summary>
        internal WriteBuffer WriteBuffer
        {
            get
            {
                if (this.writeBuffer == null)
                {
                    this.writeBuffer = new WriteBuffer(this.stream, this.bufferSize);
                }

                return this.writeBuffer;
            }
        }

        /// <summary>
        /// Returns <c>true</c> if the instance was disposed.
        /// </summary>
        /// <value><c>true</c> if the instance was disposed; otherwise, <c>false</c>.</value>
        protected sealed override bool IsDisposed
        {
            get
            {
                // Disposal is detected by all three references being null, which Dispose always
                // sets, so a second Dispose skips flushing.
                return this.readBuffer == null && this.writeBuffer == null && this.stream == null;
            }
        }

        /// <summary>
        /// Disposes of the managed and unmanaged resources held by this instance and sets
        /// the internal references to <c>null</c>. The next dispose will do nothing.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> if managed resources should be disposed, <c>false</c> otherwise.
        /// </param>
        /// <remarks>
        /// <para>
        /// If <paramref name="disposing"/> is <c>true</c>, <see cref="Flush"/> is called and
        /// the wrapped stream will be disposed, unless this instance was disposed before.
        /// Exceptions thrown while flushing or disposing are ignored.
        /// </para>
        /// <para>
        /// The internal references will be set to <c>null</c> in any case, so subsequent
        /// <see cref="Dispose(bool)"/> or <see cref="System.IDisposable.Dispose()"/> calls
        /// will do nothing and an <see cref="ObjectDisposedException"/> will be thrown on
        /// usage attempts of a disposed stream.
        /// </para>
        /// </remarks>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // Flushing must precede disposing the wrapped stream, or buffered bytes would be
                // written to a closed stream.
                if (disposing && !this.IsDisposed)
                {
                    // Flush the buffer only, do not flush the inner stream.
                    this.Flush();

                    if (this.stream != null)
                    {
                        this.stream.Dispose();
                    }
                }
            }
            catch
            {
                // Don't break dispose.
            }
            finally
            {
                // The references are cleared even when flushing or disposing threw, so the
                // instance always ends up disposed.
                this.readBuffer = null;
                this.writeBuffer = null;
                this.stream = null;
                base.Dispose(disposing);
            }
        }
    }

    #region Helper Classes

    /// <summary>
    /// Represents a basic buffer.
    /// </summary>
    internal abstract class Buffer
    {
        /// <summary>
        /// Buffer.
        /// </summary>
        private readonly byte[] buffer;

        /// <summary>
        /// Number of valid bytes in the buffer.
        /// </summary>
        private int count;

        /// <summary>
        /// Initializes a new instance of the <see cref="Buffer"/> class.
        /// </summary>
        /// <param name="bufferSize">
        /// The size of the buffer.
        /// </param>
        internal Buffer(int bufferSize)
        {
            // The capacity is fixed at construction; Count marks how many of these bytes are
            // valid.
            this.buffer = new byte[bufferSize];
        }

        /// <summary>
        /// Gets or sets the byte at a given index in the buffer.
        /// </summary>
        /// <param name="index">
        /// The index of the byte.
        /// </param>
        internal byte this[int index]
        {
            // The indexer does not check against Count, so callers must keep indices below Count
            // themselves when reading.
            get { return this.buffer[index]; }
            set { this.buffer[index] = value; }
        }

        /// <summary>
        /// Gets or sets the count of valid bytes in the buffer.
        /// </summary>
        internal int Count
        {
            get { return this.count; }
            set { this.count = value; }
        }

        /// <summary>
        /// Returns the capacity of the buffer.
        /// </summary>
        internal int Capacity
        {
            get { return this.buffer.Length; }
        }

        /// <summary>
        /// Returns the underlying buffer.
        /// </summary>
        /// <returns>
        /// The underlying buffer.
        /// </returns>
        protected byte[] GetBuffer()
        {
            return this.buffer;
        }
    }


    /// <summary>
    /// A buffer that is filled from a stream and read from its <see cref="Index"/>.
    /// </summary>
    internal sealed class ReadBuffer : Buffer
    {
        /// <summary>
        /// The stream the buffer is filled from.
        /// </summary>
        private readonly Stream stream;

        /// <summary>
        /// Initializes a new instance of the <see cref="ReadBuffer"/> class.
        /// </summary>
        /// <param name="stream">The stream the buffer is filled from.</param>
        /// <param name="bufferSize">The size of the buffer.</param>
        internal ReadBuffer(Stream stream, int bufferSize)
            : base(bufferSize)
        {
            this.stream = stream;
        }

        /// <summary>
        /// Gets or sets the index of the next byte to read.
        /// </summary>
        internal int Index { get; set; }

        /// <summary>
        /// Reads the next bytes of the stream into the buffer.
        /// </summary>
        /// <returns><c>false</c> if the end of the stream was reached.</returns>
        internal bool Fill()
        {
            this.Index = 0;
            this.Count = this.stream.Read(this.GetBuffer(), 0, this.Capacity);
            return this.Count > 0;
        }
    }

    /// <summary>
    /// A buffer that is written to and flushed into a stream.
    /// </summary>
    internal sealed class WriteBuffer : Buffer
    {
        /// <summary>
        /// The stream the buffer is flushed into.
        /// </summary>
        private readonly Stream stream;

        /// <summary>
        /// Initializes a new instance of the <see cref="WriteBuffer"/> class.
        /// </summary>
        /// <param name="stream">The stream the buffer is flushed into.</param>
        /// <param name="bufferSize">The size of the buffer.</param>
        internal WriteBuffer(Stream stream, int bufferSize)
            : base(bufferSize)
        {
            this.stream = stream;
        }

        /// <summary>
        /// Writes the buffered bytes to the stream and empties the buffer.
        /// </summary>
        /// <returns>Always <c>true</c>.</returns>
        internal bool Flush()
        {
            this.stream.Write(this.GetBuffer(), 0, this.Count);
            this.Count = 0;
            return true;
        }
    }

    #endregion
}
