namespace Mews
{
    using System;

    /// <summary>
    /// Helper methods for checking the consistency of offset and count parameters.
    /// </summary>
    internal static class BufferHelper
    {
        /// <summary>
        /// Checks the consistency of the offset and count parameters.
        /// </summary>
        /// <typeparam name="T">
        /// Type of the arrays.
        /// </typeparam>
        /// <param name="buffer">
        /// Byte array.
        /// </param>
        /// <param name="bufferName">
        /// Name of byte array.
        /// </param>
        /// <param name="index">
        /// Index of first element in buffer.
        /// </param>
        /// <param name="indexName">
        /// Name of index.
        /// </param>
        /// <param name="count">
        /// Number of elements in buffer.
        /// </param>
        /// <param name="countName">
        /// Name of count.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// The <paramref name="buffer"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// <para>The <paramref name="index"/> is negative.</para>
        /// <para>-or-</para>
        /// The <paramref name="count"/> is negative.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// <paramref name="buffer"/> does not define a valid range for
        /// <paramref name="index"/> and <paramref name="count"/>. This may be due to an overflow
        /// that can be caused by huge <paramref name="index"/> or <paramref name="count"/> values.
        /// </exception>
        internal static void AssertValidRange<T>(T[] buffer, string bufferName, int index, string indexName, int count, string countName)
        {
            // A null buffer is reported before the ranges, so callers get ArgumentNullException
            // rather than a NullReferenceException from the length check.
            if (buffer == null)
            {
                throw new ArgumentNullException(bufferName);
            }

            // The index and count checks run before the range check, because the range check
            // assumes both are non-negative.
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException(
                    indexName,
                    "Non-negative number required.");
            }

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(
                    countName,
                    "Non-negative number required.");
            }

            // Subtracting, rather than adding index and count, cannot overflow; an index past the
            // end gives a negative difference that rejects any non-negative count.
            if (unchecked(buffer.Length - index) < count)
            {
                throw new ArgumentException(
                    indexName + " and " + countName + " must define a range that falls entirely within the buffer.",
                    bufferName);
            }
        }
    }
}
