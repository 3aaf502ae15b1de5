namespace Mews.IO
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Implements encoding and decoding of MIME text that uses formatted-text
    /// content type as defined in RFC3676.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Please note that <see cref="FlowedStream"/> can only wrap lines without
    /// child quotes if they are 66 characters long or shorter. If flowed text
    /// is longer than that, it is still decoded correctly and code using
    /// <see cref="FlowedStream"/> should behave correctly, but the wrapped lines
    /// will be longer than 72 characters (in the encoded form, excluding
    /// new-line characters), which is against the RFC standard.
    /// </para>
    /// </remarks>
    /// <seealso href="http://tools.ietf.org/html/rfc3676.html">RFC3676</seealso>
    /// <seealso href="http://tools.ietf.org/html/rfc3634.html">RFC3634</seealso>
    /// <example>
    /// <code language="c#" source="Examples\FlowedStreams.cs" region="Encoding/Decoding RFC3676 Formatted Text/c#"/>
    /// </example>
    public sealed class FlowedStream : BufferStream
    {
        /// <summary>
        /// Characters added to word count when line is broken.
        /// Includes space before CRLF, greater than sign for quoting and CRLF.
        /// </summary>
        private const int LineBreakPastEnd = 3;

        /// <summary>
        /// Represents decoding states to decode an encoded RFC3676 formatted-text.
        /// </summary>
        private enum DecodingState
        {
            /// <summary>
            /// The last read character was a carriage return.
            /// </summary>
            CarriageReturn,

            /// <summary>
            /// The last read character was a line feed.
            /// </summary>
            LineFeed,

            /// <summary>
            /// The last read character was a quote mark.
            /// </summary>
            QuoteMark,

            /// <summary>
            /// The last read character was a carriage return, a line feed or a quote mark.
            /// </summary>
            LastControl,

            /// <summary>
            /// A valid character was read.
            /// </summary>
            Normal,

            /// <summary>
            /// The last read character was a space which may be removed.
            /// </summary>
            Space,

            /// <summary>
            /// No character new should be read, but still postponed characters if they exist.
            /// </summary>
            AddPostponed
        }

        /// <summary>
        /// Represents encoding states to encode text as RFC3676 formatted-text.
        /// </summary>
        private enum EncodingState
        {
            /// <summary>
            /// The last read character was a carriage return.
            /// </summary>
            CarriageReturn,

            /// <summary>
            /// The last read character was a line feed.
            /// </summary>
            LineFeed,

            /// <summary>
            /// The last read character was a quote.
            /// </summary>
            QuoteMark,

            /// <summary>
            /// The encoded word was longer than allowed and a line break must be added.
            /// </summary>
            AddLineBreak,

            /// <summary>
            /// A word must be read.
            /// </summary>
            Normal,

            /// <summary>
            /// The possible end of a word is reached.
            /// </summary>
            Space,

            /// <summary>
            /// The cached word must be added.
            /// </summary>
            AddWord
        }

        /// <summary>
        /// Bytes for line breaks including quoting for following lines.
        /// </summary>
        private static readonly byte[] lineBreakQuote = Encoding.ASCII.GetBytes(" \r\n>");

        /// <summary>
        /// Bytes for a space.
        /// </summary>
        private static readonly byte[] space = Encoding.ASCII.GetBytes(" ");

        /// <summary>
        /// Bytes for signature separator.
        /// </summary>
        private static readonly byte[] signatureSeparator = Encoding.ASCII.GetBytes("-- ");

        /// <summary>
        /// Bytes for signature separator line.
        /// </summary>
        private static readonly byte[] signatureSeparatorLine = Encoding.ASCII.GetBytes("-- \r\n");

        /// <summary>
        /// Bytes for space-stuffing.
        /// </summary>
        private static readonly byte[] fromSpace = Encoding.ASCII.GetBytes("From ");

        /// <summary>
        /// <c>1</c> if a space is added before soft line breaks while encoding and removed
        /// while decoding, <c>0</c> otherwise.
        /// </summary>
        private readonly int addedSpaceBeforeLineBreakLength;

        /// <summary>
        /// <c>true</c> if only quoted lines are wrapped, <c>false</c> otherwise.
        /// </summary>
        private readonly bool quotedOnly;

        /// <summary>
        /// Number of characters to encode per line.
        /// </summary>
        private readonly int encodedCharactersPerLine;

        /// <summary>
        /// <c>true</c> if current character read is for a soft line break, <c>false</c> otherwise.
        /// </summary>
        private bool decodingIsSoftLineBreak;

        /// <summary>
        /// Quote depth of previous line while decoding.
        /// </summary>
        private int decodingPreviousQuoteDepth;

        /// <summary>
        /// Quote depth of the current line while decoding.
        /// </summary>
        private int decodingCurrentQuoteDepth;

        /// <summary>
        /// Number of characters buffered for later output in decoding.
        /// </summary>
        private int decodingPostponedCount;

        /// <summary>
        /// Number of characters for state-based postponed signature separator.
        /// </summary>
        private int decodingSeparatorPostponedCount;

        /// <summary>
        /// Buffered word being read.
        /// </summary>
        private Queue<byte> encodingWordToRead;

        /// <summary>
        /// Next word to read stored for later output.
        /// </summary>
        private Queue<byte> encodingWordToWrite;

        /// <summary>
        /// Next word stored as third for later output.
        /// </summary>
        private Queue<byte> encodingNextWordToWrite;

        /// <summary>
        /// Current wrapped length of the line while encoding.
        /// </summary>
        private int encodingColumn;

        /// <summary>
        /// Decoding state.
        /// </summary>
        private DecodingState decodingState = DecodingState.LineFeed;

        /// <summary>
        /// Encoding state.
        /// </summary>
        private EncodingState encodingState = EncodingState.LineFeed;

        /// <summary>
        /// Total number of characters written at line beginning while encoding.
        /// </summary>
        private int encodingLineBreakQuotePastEnd = FlowedStream.LineBreakPastEnd;

        /// <summary>
        /// Number of characters written at line beginning to respect quoting while encoding.
        /// </summary>
        private int encodingLineBreakQuoteIndex = FlowedStream.LineBreakPastEnd;

        /// <summary>
        /// Initializes a new instance of the <see cref="FlowedStream"/> class.
        /// </summary>
        /// <param name="stream">
        /// The stream to wrap.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <para><paramref name="stream"/> is <c>null</c>.</para>
        /// </exception>
        public FlowedStream(Stream stream)
            : this(stream, 1024, true, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FlowedStream"/> class.
        /// </summary>
        /// <param name="stream">
        /// The stream to wrap.
        /// </param>
        /// <param name="deleteSpaceBeforeLineBreaks">
        /// <c>true</c> if encoded spaces before line breaks must be deleted, <c>false</c> otherwise.
        /// </param>
        /// <param name="quotedOnly">
        /// <c>true</c> if only quoted lines should be wrapped, <c>false</c> otherwise.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <para><paramref name="stream"/> is <c>null</c>.</para>
        /// </exception>
        public FlowedStream(Stream stream, bool deleteSpaceBeforeLineBreaks, bool quotedOnly)
            : this(stream, 1024, deleteSpaceBeforeLineBreaks, quotedOnly)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FlowedStream"/> class.
        /// </summary>
        /// <param name="stream">
        /// The stream to wrap.
        /// </param>
        /// <param name="deleteSpaceBeforeLineBreaks">
        /// <c>true</c> if encoded spaces before line breaks must be deleted, <c>false</c> otherwise.
        /// </param>
        /// <param name="quotedOnly">
        /// <c>true</c> if only quoted lines should be wrapped, <c>false</c> otherwise.
        /// </param>
        /// <param name="encodedCharactersPerLine">
        /// Maximum number of characters per encoded line.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <para><paramref name="stream"/> is <c>null</c>.</para>
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// <para><paramref name="encodedCharactersPerLine"/> is <c>0</c> or less.</para>
        /// </exception>
        public FlowedStream(Stream stream, bool deleteSpaceBeforeLineBreaks, bool quotedOnly, int encodedCharactersPerLine)
            : this(stream, 1024, deleteSpaceBeforeLineBreaks, quotedOnly, encodedCharactersPerLine)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FlowedStream"/> class.
        /// </summary>
        /// <param name="stream">
        /// The stream to wrap.
        /// </param>
        /// <param name="bufferSize">
        /// Internal buffer size.
        /// </param>
        /// <param name="deleteSpaceBeforeLineBreaks">
        /// <c>true</c> if encoded spaces before line breaks must be deleted, <c>false</c> otherwise.
        /// </param>
        /// <param name="quotedOnly">
        /// <c>true</c> if only quoted lines should be wrapped, <c>false</c> otherwise.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <para><paramref name="stream"/> is <c>null</c>.</para>
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// <para><paramref name="bufferSize"/> is <c>0</c> or less.</para>
        /// </exception>
        public FlowedStream(Stream stream, int bufferSize, bool deleteSpaceBeforeLineBreaks, bool quotedOnly)
            : this(stream, bufferSize, deleteSpaceBeforeLineBreaks, quotedOnly, 66)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FlowedStream"/> class.
        /// </summary>
        /// <param name="stream">
        /// The stream to wrap.
        /// </param>
        /// <param name="bufferSize">
        /// Internal buffer size.
        /// </param>
        /// <param name="deleteSpaceBeforeLineBreaks">
        /// <c>true</c> if encoded spaces before line breaks must be deleted, <c>false</c> otherwise.
        /// </param>
        /// <param name="quotedOnly">
        /// <c>true</c> if only quoted lines should be wrapped, <c>false</c> otherwise.
        /// </param>
        /// <param name="encodedCharactersPerLine">
        /// Maximum number of characters per encoded line.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <para><paramref name="stream"/> is <c>null</c>.</para>
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// <para><paramref name="bufferSize"/> or <paramref name="encodedCharactersPerLine"/> is <c>0</c> or less.</para>
        /// </exception>
        public FlowedStream(Stream stream, int bufferSize, bool deleteSpaceBeforeLineBreaks, bool quotedOnly, int encodedCharactersPerLine)
            : base(stream, bufferSize)
        {
            if (encodedCharactersPerLine <= 0)
            {
                throw new ArgumentOutOfRangeException("encodedCharactersPerLine", "Positive number required.");
            }

            // With space deletion on, one column per line is reserved for the space added before
            // each soft line break.
            this.addedSpaceBeforeLineBreakLength = deleteSpaceBeforeLineBreaks ? 1 : 0;
            this.quotedOnly = quotedOnly;
            // Example: with 66 characters per line and space deletion on, words are wrapped at 65
            // columns.
            this.encodedCharactersPerLine = encodedCharactersPerLine - this.addedSpaceBeforeLineBreakLength;
            this.encodingWordToWrite = new Queue<byte>();
            // The word being read and the word to write start as the same queue; they split only
            // once a space ends the first word.
            this.encodingWordToRead = this.encodingWordToWrite;
            this.encodingNextWordToWrite = new Queue<byte>();
        }

        /// <summary>
        /// Reads a given number of bytes from the wrapped stream into a buffer and decodes them.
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
        /// <exception cref="ArgumentOutOfRangeException">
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

            // Only the first byte of a call may wait for the inner stream; once something is
            // copied, the loop returns what is already buffered.
            while (bufferIndex < bufferEnd && (readBuffer.Index < readBuffer.Count || (bufferIndex == offset && this.IsMoreEncodedDataAvailable(readBuffer))))
            {
                switch (this.decodingState)
                {
                    // Previous read character was carriage return. Handle (buffered) line breaks correctly.
                    case DecodingState.CarriageReturn:
                        // The quote depth of the line just ended is kept to decide whether a
                        // following soft line break joins two lines of equal depth.
                        this.decodingPreviousQuoteDepth = this.decodingCurrentQuoteDepth;
                        this.decodingCurrentQuoteDepth = 0;
                        this.decodingState = DecodingState.LineFeed;
                        // The carriage return is counted as postponed; it is written later only if
                        // the break turns out not to be a soft one.
                        this.decodingPostponedCount++;
                        if (readBuffer[readBuffer.Index] == '\n')
                        {
                            readBuffer.Index++;
                        }

                        break;

                    // Previous read character was line feed. Handle (buffered) quotes correctly.
                    case DecodingState.LineFeed:
                        // The first character of a line is only examined here; it is consumed in
                        // the following states.
                        switch (readBuffer[readBuffer.Index])
                        {
                            case (byte)'>':
                                this.decodingState = DecodingState.QuoteMark;
                                break;
                            case (byte)' ':
                                this.decodingState = DecodingState.LastControl;
                                if (!this.quotedOnly)
                                {
                                    // A leading space is space-stuffing and is dropped, except in
                                    // quotedOnly mode where unquoted lines are left untouched.
                                    readBuffer.Index++;
                                }

                                break;
                            default:
                                this.decodingState = DecodingState.LastControl;
                                break;
                        }

                        break;

                    // Previous read character was a quote. Handle (buffered) spaces as needed.
                    case DecodingState.QuoteMark:
                        switch (readBuffer[readBuffer.Index])
                        {
                            case (byte)'>':
                                // Each quote mark is postponed and raises the depth, so it can be
                                // written back or dropped when a soft break joins lines.
                                this.decodingPostponedCount++;
                                this.decodingCurrentQuoteDepth++;
                                readBuffer.Index++;
                                break;
                            case (byte)' ':
                                this.decodingState = DecodingState.LastControl;
                                // A single space after the quote marks is stuffing and is dropped.
                                readBuffer.Index++;
                                break;
                            default:
                                this.decodingState = DecodingState.LastControl;
                                break;
                        }

                        break;

                    // Previous character was line feed, quote mark or carriage return and buffered. Now a
                    // character is needed to verify if these characters are valid or to escape if needed.
                    // State does not distinct, since it has to be known in this case.
                    case DecodingState.LastControl:
                        // A full signature separator line has been matched, so its postponed bytes
                        // are emitted and never merged into the previous line.
                        if (this.decodingSeparatorPostponedCount == signatureSeparatorLine.Length)
                        {
                            this.decodingState = DecodingState.AddPostponed;
                        }
                        else
                        {
                            // Line starts are matched byte by byte against the separator line; on
                            // the first mismatch the postponed bytes are replayed.
                            if (readBuffer[readBuffer.Index] == signatureSeparatorLine[this.decodingSeparatorPostponedCount])
                            {
                                readBuffer.Index++;
                                this.decodingPostponedCount++;
                                this.decodingSeparatorPostponedCount++;
                            }
                            else
                            {
                                this.decodingState = DecodingState.AddPostponed;
                            }
                        }

                        break;

                    // State used while a real character is available and no postponed character exists.
                    // Handle spaces to not allow space-stuffing or trailing ones correctly.
                    case DecodingState.Normal:
                        byte character = readBuffer[readBuffer.Index++];
                        switch (character)
                        {
                            case (byte)'\r':
                                this.decodingState = DecodingState.CarriageReturn;
                                this.decodingIsSoftLineBreak = false;
                                this.decodingPostponedCount++;
                                break;
                            case (byte)' ':
                                // In quotedOnly mode spaces on unquoted lines are copied
                                // unchanged, so no soft breaks are removed there.
                                if (this.quotedOnly && this.decodingCurrentQuoteDepth == 0)
                                {
                                    buffer[bufferIndex++] = character;
                                }
                                else
                                {
                                    // The space is held back until the next byte shows whether it
                                    // ends the line as a soft break.
                                    this.decodingState = DecodingState.Space;
                                }

                                break;
                            default:
                                buffer[bufferIndex++] = character;
                                break;
                        }

                        break;

                    // Last character was buffered and is a space. Handle simple white-spaces,
                    // new soft breaks and escaped space-stuffed words correctly.
                    case DecodingState.Space:
                        switch (readBuffer[readBuffer.Index])
                        {
                            // A space before a carriage return marks a soft line break; the space
                            // itself stays unwritten.
                            case (byte)'\r':
                                this.decodingState = DecodingState.CarriageReturn;
                                this.decodingIsSoftLineBreak = true;
                                this.decodingPostponedCount++;
                                readBuffer.Index++;
                                break;
                            case (byte)' ':
                                buffer[bufferIndex++] = (byte)' ';
                                readBuffer.Index++;
                                break;
                            default:
                                // The held space is written without consuming the current byte,
                                // which Normal then reads.
                                this.decodingState = DecodingState.Normal;
                                buffer[bufferIndex++] = (byte)' ';
                                break;
                        }

                        break;

                    // Default state if no real character is read and all postponed characters
                    // may have to be added one after another. After the last postponed
                    // character, the character before is written. Additionally new soft breaks
                    // are removed and non-existing quotes added if needed.
                    default:
                        // Once all postponed bytes are written, the state is restored from the
                        // last matched separator byte, so a partial match resumes correctly.
                        if (this.decodingPostponedCount == 0)
                        {
                            if (this.decodingSeparatorPostponedCount > 0)
                            {
                                switch (signatureSeparatorLine[this.decodingSeparatorPostponedCount - 1])
                                {
                                    case (byte)'\r':
                                        this.decodingState = DecodingState.CarriageReturn;
                                        break;
                                    case (byte)'\n':
                                        this.decodingState = DecodingState.LineFeed;
                                        break;
                                    default:
                                        this.decodingState = DecodingState.Normal;
                                        break;
                                }
                            }
                            else
                            {
                                this.decodingState = DecodingState.Normal;
                            }

                            this.decodingSeparatorPostponedCount = 0;
                        }
                        else
                        {
                            if (this.decodingIsSoftLineBreak)
                            {
                                this.decodingIsSoftLineBreak = false;
                                // Lines are joined only when both have the same quote depth and
                                // the line is not a signature separator; otherwise the hard break
                                // is replayed.
                                if (this.decodingCurrentQuoteDepth == this.decodingPreviousQuoteDepth &&
                                    this.decodingSeparatorPostponedCount != signatureSeparatorLine.Length)
                                {
                                    // When trailing spaces are not deleted, the removed space is
                                    // written back so the joined words stay apart.
                                    if (this.addedSpaceBeforeLineBreakLength == 0)
                                    {
                                        buffer[bufferIndex++] = (byte)' ';
                                    }

                                    // Setting the count to the separator count skips the postponed
                                    // line break and quote marks, keeping only matched separator
                                    // bytes.
                                    this.decodingPostponedCount = this.decodingSeparatorPostponedCount;
                                }
                            }
                            else
                            {
                                // Postponed bytes are replayed in order: carriage return, line
                                // feed, quote marks, then matched separator bytes at non-positive
                                // indices.
                                int index = this.decodingPostponedCount - this.decodingSeparatorPostponedCount;
                                byte b;
                                if (index > 0)
                                {
                                    // Example: depth 2 gives four postponed bytes; 4 gives CR, 3
                                    // gives LF, 2 and 1 give quote marks.
                                    switch (index - this.decodingCurrentQuoteDepth)
                                    {
                                        case 2:
                                            b = (byte)'\r';
                                            break;
                                        case 1:
                                            b = (byte)'\n';
                                            break;
                                        default:
                                            b = (byte)'>';
                                            break;
                                    }
                                }
                                else
                                {
                                    b = signatureSeparatorLine[-index];
                                }

                                buffer[bufferIndex++] = b;
                                this.decodingPostponedCount--;
                            }
                        }

                        break;
                }
            }

            return bufferIndex - offset;
        }

        /// <summary>
        /// Writes a given number of encoded bytes from a buffer.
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
        /// <exception cref="ArgumentOutOfRangeException">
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

            // When the write buffer is full it is flushed; if flushing fails, the rest of the
            // input is silently left unwritten.
            while (offset < bufferEnd && (writeBuffer.Count < writeBuffer.Capacity || writeBuffer.Flush()))
            {
                switch (this.encodingState)
                {
                    // Last character was carriage return.
                    case EncodingState.CarriageReturn:
                        this.encodingState = EncodingState.LineFeed;
                        // A line feed after a carriage return is consumed; a bare carriage return
                        // is still treated as a full line break.
                        if (buffer[offset] == '\n')
                        {
                            offset++;
                        }

                        break;

                    // Last character was line feed.
                    case EncodingState.LineFeed:
                        // After a line feed, quote marks are counted before the prefix of the new
                        // line is written.
                        this.encodingState = buffer[offset] == '>' ? EncodingState.QuoteMark : EncodingState.AddLineBreak;
                        break;

                    // Last character was quote mark.
                    case EncodingState.QuoteMark:
                        if (buffer[offset] == '>')
                        {
                            // Each quote mark lengthens the line prefix by one byte, so later soft
                            // breaks repeat the same quote depth.
                            this.encodingLineBreakQuotePastEnd++;
                            offset++;
                        }
                        else
                        {
                            this.encodingState = EncodingState.AddLineBreak;
                        }

                        break;

                    // Add line break and begin-quote.
                    case EncodingState.AddLineBreak:
                        if (this.encodingLineBreakQuoteIndex == this.encodingLineBreakQuotePastEnd)
                        {
                            this.encodingState = EncodingState.Normal;
                            // Starting the next break at index 1 skips the space of the break
                            // sequence when space deletion is off.
                            this.encodingLineBreakQuoteIndex = 1 - this.addedSpaceBeforeLineBreakLength;
                            // A quoted line gets a space after the quote marks so its text cannot
                            // be read as further quoting.
                            if (this.encodingLineBreakQuotePastEnd > FlowedStream.LineBreakPastEnd)
                            {
                                this.encodingColumn++;
                                writeBuffer[writeBuffer.Count++] = (byte)' ';
                            }
                        }
                        else
                        {
                            // Indices past the end keep selecting the last byte, the quote mark,
                            // so deeper quoting repeats it.
                            byte character = lineBreakQuote[Math.Min(lineBreakQuote.Length - 1, this.encodingLineBreakQuoteIndex++)];
                            this.encodingColumn = character == '\n' ? 0 : this.encodingColumn + 1;
                            writeBuffer[writeBuffer.Count++] = character;
                        }

                        break;

                    // Normal state. Read current character and move on it with the next loop.
                    case EncodingState.Normal:
                        byte currentCharacter = buffer[offset];
                        switch (currentCharacter)
                        {
                            case (byte)' ':
                                this.encodingState = EncodingState.Space;
                                break;
                            case (byte)'\r':
                                // A hard line break is only taken once the pending word is
                                // written; otherwise the word is written first and this byte is
                                // seen again.
                                if (this.encodingWordToWrite.Count == 0)
                                {
                                    this.encodingState = EncodingState.CarriageReturn;
                                    this.encodingLineBreakQuoteIndex = 1;
                                    this.encodingLineBreakQuotePastEnd = FlowedStream.LineBreakPastEnd;
                                    this.encodingWordToRead = this.encodingWordToWrite;
                                    offset++;
                                }
                                else
                                {
                                    this.encodingState = EncodingState.AddWord;
                                }

                                break;
                            default:
                                this.encodingWordToRead.Enqueue(currentCharacter);
                                offset++;
                                break;
                        }

                        break;

                    // Last character was space, new character will determine next step of encoding.
                    case EncodingState.Space:
                        currentCharacter = buffer[offset];
                        switch (currentCharacter)
                        {
                            // For multiple spaces, continue adding.
                            case (byte)' ':
                                this.encodingWordToRead.Enqueue(currentCharacter);
                                offset++;
                                break;

                            // Removal of new lines is a state based decision, which is checked while writing buffer.
                            case (byte)'\r':
                                this.encodingState = EncodingState.AddWord;
                                break;

                            default:
                                // The first space separates the current word from the next; a
                                // second one means both word slots are full and the current word
                                // must be flushed.
                                if (this.encodingWordToRead == this.encodingWordToWrite)
                                {
                                    this.encodingWordToRead = this.encodingNextWordToWrite;
                                    this.encodingState = EncodingState.Normal;
                                }
                                else
                                {
                                    this.encodingState = EncodingState.AddWord;
                                }

                                break;
                        }

                        break;

                    // A space, new character or the end of the current input block were read.
                    // Depending on the next word length, lines must be broken.
                    default:
                        if (this.encodingWordToWrite.Count > 0)
                        {
                            // A word at the start of a line that begins with a space or with the
                            // From prefix gets a stuffing space first.
                            if (this.encodingColumn == 0 && this.IsStuffingRequired)
                            {
                                writeBuffer[writeBuffer.Count++] = (byte)' ';
                                this.encodingColumn++;
                            }
                            else
                            {
                                writeBuffer[writeBuffer.Count++] = this.encodingWordToWrite.Dequeue();
                                this.encodingColumn++;
                            }
                        }
                        else
                        {
                            // The break is decided against the next word, so it lands before that
                            // word rather than inside it.
                            if (this.IsLineBreakRequired)
                            {
                                this.encodingState = EncodingState.AddLineBreak;
                            }
                            else
                            {
                                this.encodingState = EncodingState.Normal;
                            }

                            this.MoveToNextWord();
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Flushes all data and disposes of the managed and unmanaged resources held by this instance.
        /// </summary>
        /// <remarks>
        /// <para>
        /// <see cref="Write(byte[], int, int)"/> and <see cref="Flush"/> are called if
        /// <paramref name="disposing"/> is <c>true</c> and this instance was not disposed before.
        /// The base class <see cref="BufferStream"/> is disposed by calling its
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
                if (disposing && !this.IsDisposed)
                {
                    // On dispose, a line without pending words is closed with a line break and its
                    // quote prefix; otherwise the pending words are written out.
                    switch (this.encodingState)
                    {
                        // Close line with a break.
                        case EncodingState.CarriageReturn:
                        case EncodingState.LineFeed:
                        case EncodingState.QuoteMark:
                            this.WriteLineBreak();
                            break;

                        default:
                            this.WriteCurrentWord();
                            if (this.IsLineBreakRequired)
                            {
                                this.WriteLineBreak();
                            }

                            this.MoveToNextWord();
                            this.WriteCurrentWord();
                            break;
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
        private bool IsMoreEncodedDataAvailable(ReadBuffer readBuffer)
        {
            // Read reaches this only for the first byte, so a failed fill switches to replaying
            // postponed bytes until none remain.
            if (this.decodingState == DecodingState.AddPostponed || readBuffer.Fill())
            {
                return true;
            }

            this.decodingState = DecodingState.AddPostponed;
            return this.decodingPostponedCount > 0;
        }

        /// <summary>
        /// Gets a value indicating whether the other end needs stuffing due to being space or starting with one.
        /// </summary>
        /// <value>
        /// <c>true</c> if the other end needs stuffing; otherwise, <c>false</c>.
        /// </value>
        private bool IsStuffingRequired
        {
            // Peek assumes a non-empty word; callers check the count first.
            get { return !this.quotedOnly && (this.encodingWordToWrite.Peek() == ' ' || (this.encodingWordToWrite.Count >= fromSpace.Length && this.encodingWordToWrite.Take(fromSpace.Length).SequenceEqual(fromSpace))); }
        }

        /// <summary>
        /// Gets a value indicating whether a line break is required to keep the next word and a space
        /// in a single line.
        /// </summary>
        /// <value>
        /// <c>true</c> if a line break is required; otherwise, <c>false</c>.
        /// </value>
        private bool IsLineBreakRequired
        {
            // In quotedOnly mode unquoted lines are never wrapped; a signature separator word
            // never causes a break.
            get { return !this.quotedOnly || this.encodingLineBreakQuotePastEnd != LineBreakPastEnd
                    ? this.encodingNextWordToWrite.Count > 0 && this.encodingColumn + this.encodingNextWordToWrite.Count > this.encodedCharactersPerLine && (this.encodingNextWordToWrite.Count != signatureSeparator.Length || !this.encodingNextWordToWrite.SequenceEqual(signatureSeparator))
                    : false; }
        }

        /// <summary>
        /// Makes the next word the current one. The last current word is deleted.
        /// </summary>
        private void MoveToNextWord()
        {
            this.encodingWordToRead = this.encodingWordToWrite;
            this.encodingWordToWrite = this.encodingNextWordToWrite;
            // The queues rotate, so the emptied current word becomes the queue for the next word
            // without allocation.
            this.encodingNextWordToWrite = this.encodingWordToRead;
        }

        /// <summary>
        /// Writes a new line with line breaks for following lines.
        /// </summary>
        private void WriteLineBreak()
        {
            // Only the part of the break sequence not yet written is emitted, followed by one
            // quote mark per nesting level.
            int quoteIndex = FlowedStream.LineBreakPastEnd - this.encodingLineBreakQuoteIndex;
            int nestingLevel = this.encodingLineBreakQuotePastEnd - FlowedStream.LineBreakPastEnd;
            var characters = lineBreakQuote.Skip(this.encodingLineBreakQuoteIndex).Take(quoteIndex).Concat(Enumerable.Repeat((byte)'>', nestingLevel));
            this.Write(characters);
        }

        /// <summary>
        /// Writes the current word while add space-stuffing if necessary.
        /// </summary>
        private void WriteCurrentWord()
        {
            if (this.encodingColumn == 0 && this.IsStuffingRequired)
            {
                this.Write(space);
            }

            this.Write(this.encodingWordToWrite);
        }

        /// <summary>
        /// Writes a sequence of characters to the write buffer.
        /// </summary>
        /// <param name="sequence">
        /// The sequence to be written.
        /// </param>
        private void Write(IEnumerable<byte> sequence)
        {
            using (var enumerator = sequence.GetEnumerator())
            {
                while (enumerator.MoveNext() && (this.WriteBuffer.Count < this.WriteBuffer.Capacity || this.WriteBuffer.Flush()))
                {
                    var character = enumerator.Current;
                    this.WriteBuffer[this.WriteBuffer.Count++] = character;
                    // The column is checked, so an endless line without line feeds throws instead
                    // of wrapping to a negative value.
                    this.encodingColumn = character == '\n' ? 0 : checked(this.encodingColumn + 1);
                }
            }
        }
    }
}
