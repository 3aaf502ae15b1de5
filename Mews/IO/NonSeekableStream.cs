namespace Mews.IO
{
    using System;
    using System.IO;

    /// <summary>
    /// A <see cref="Stream"/> that does not support seeking.
    /// </summary>
    public abstract class NonSeekableStream : Stream
    {
        /// <summary>
        /// Always <c>false</c>.
        /// </summary>
        public sealed override bool CanSeek
        {
            get { return false; }
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        /// <exception cref="NotSupportedException">Always.</exception>
        public sealed override long Length
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        /// <exception cref="NotSupportedException">Always.</exception>
        public sealed override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        /// <exception cref="NotSupportedException">Always.</exception>
        public sealed override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        /// <exception cref="NotSupportedException">Always.</exception>
        public sealed override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns <c>true</c> if the instance was disposed.
        /// </summary>
        protected abstract bool IsDisposed { get; }

        /// <summary>
        /// Throws an <see cref="ObjectDisposedException"/> if the instance was disposed.
        /// </summary>
        /// <exception cref="ObjectDisposedException">The instance was disposed.</exception>
        protected void AssertNotDisposed()
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(this.GetType().Name);
            }
        }
    }
}
