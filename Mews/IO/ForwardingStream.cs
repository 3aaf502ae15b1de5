namespace Mews.IO
{
    using System;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// A stream that forwards all method calls to an inner stream.
    /// </summary>
    public sealed class ForwardingStream : NonSeekableStream
    {
        /// <summary>
        /// The inner stream.
        /// </summary>
        private Stream stream;

        /// <summary>
        /// Initializes a new instance of the <see cref="ForwardingStream"/> class.
        /// </summary>
        /// <param name="stream">
        /// The stream to wrap.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <para><paramref name="stream"/> is <c>null</c>.</para>
        /// </exception>
        public ForwardingStream(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            this.stream = stream;
        }

        /// <summary>
        /// Returns <c>true</c> if the inner stream supports reading.
        /// </summary>
        /// <value><c>true</c> if the inner stream support reading; otherwise, <c>false</c>.</value>
        /// <exception cref="ObjectDisposedException">
        /// <para>The current instance is disposed.</para>
        /// </exception>
        public sealed override bool CanRead
        {
            // A null inner stream means this instance is disposed, so it reports neither reading
            // nor writing.
            get { return this.stream != null && this.stream.CanRead; }
        }

        /// <summary>
        /// Returns <c>true</c> if the inner stream supports writing.
        /// </summary>
        /// <value><c>true</c> if the inner stream support writing; otherwise, <c>false</c>.</value>
        /// <exception cref="ObjectDisposedException">
        /// <para>The current instance is disposed.</para>
        /// </exception>
        public sealed override bool CanWrite
        {
            get { return this.stream != null && this.stream.CanWrite; }
        }

        /// <summary>
        /// Calls the <see cref="Stream.Flush()"/> of the inner stream.
        /// </summary>
        /// <exception cref="ObjectDisposedException">
        /// <para>The current instance is disposed.</para>
        /// </exception>
        public sealed override void Flush()
        {
            this.AssertNotDisposed();

            // Calls go straight to the inner stream, so argument checks and exceptions are those
            // of that stream.
            this.stream.Flush();
        }

        /// <summary>
        /// Calls the <see cref="Stream.Read(byte[], int, int)"/> of the inner
        /// stream with the given parameters.
        /// </summary>
        /// <returns>
        /// Result of <see cref="Stream.Read(byte[], int, int)"/> of the inner stream.
        /// </returns>
        /// <param name="buffer">
        /// The buffer to read data into.
        /// </param>
        /// <param name="offset">
        /// The byte offset in <paramref name="buffer"/> at which to begin writing data from the stream.
        /// </param>
        /// <param name="count">
        /// The maximum number of bytes to read.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="buffer"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <para><paramref name="offset"/> or <paramref name="count"/> is negative.</para>
        /// </exception>
        /// <exception cref="ArgumentException">
        /// <paramref name="buffer"/> does not define a valid range for
        /// <paramref name="offset"/> and <paramref name="count"/>.
        /// </exception>
        /// <exception cref="ObjectDisposedException">
        /// <para>The current instance is disposed.</para>
        /// </exception>
        public sealed override int Read(byte[] buffer, int offset, int count)
        {
            this.AssertNotDisposed();

            return this.stream.Read(buffer, offset, count);
        }

        /// <summary>
        /// Calls the <see cref="Stream.Write(byte[], int, int)"/> of the inner
        /// stream with the given parameters.
        /// </summary>
        /// <param name="buffer">
        /// The buffer to read data from.
        /// </param>
        /// <param name="offset">
        /// The byte offset in <paramref name="buffer"/> to begin reading data from.
        /// </param>
        /// <param name="count">
        /// The maximum number of bytes to write.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="buffer"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <para><paramref name="offset"/> or <paramref name="count"/> is negative.</para>
        /// </exception>
        /// <exception cref="ArgumentException">
        /// <paramref name="buffer"/> does not define a valid range for
        /// <paramref name="offset"/> and <paramref name="count"/>.
        /// </exception>
        /// <exception cref="ObjectDisposedException">
        /// <para>The current instance is disposed.</para>
        /// </exception>
        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            this.AssertNotDisposed();

            this.stream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Flushes the inner stream and sets <see cref="stream"/> to <c>null</c>.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> if managed resources should be disposed, <c>false</c> otherwise.
        /// </param>
        /// <remarks>
        /// If <paramref name="disposing"/> is <c>true</c>, the inner stream is flushed,
        /// unless this instance was disposed before. The inner stream is not disposed.
        /// Exceptions thrown while flushing are ignored.
        /// </remarks>
        protected sealed override void Dispose(bool disposing)
        {
            try
            {
                // Flush the inner stream.
                if (disposing && !this.IsDisposed)
                {
                    // The inner stream is only flushed, never disposed; its owner must dispose it.
                    this.stream.Flush();
                }
            }
            catch
            {
                // Avoid exceptions to break dispose.
            }
            finally
            {
                // The reference is cleared even after a failed flush, which is what IsDisposed
                // checks.
                this.stream = null;
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Returns <c>true</c> if the instance was disposed.
        /// </summary>
        /// <value><c>true</c> if the instance was disposed; otherwise, <c>false</c>.</value>
        protected sealed override bool IsDisposed
        {
            get { return this.stream == null; }
        }
    }
}
