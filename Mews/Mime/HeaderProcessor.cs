/*
 * Parses a message header byte by byte, one line per call, into header fields. Each
 * ProcessFirstLine call starts at the segment offset and stops before the next carriage return
 * that is not its first byte. A line is thus consumed together with the CRLF that ended the line
 * before it, and the returned index marks where it stopped. A state value plus the quoting and
 * comment-nesting fields persist across calls. Each body byte is classed as normal, quoted or
 * comment text and sent to a HeaderFieldBodyProcessor chosen by the field name. GetResult closes
 * the pending field and groups all fields by name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mews.Mime
{
    internal sealed class HeaderProcessor : ILineProcessor<Header>
    {
        /// <summary>
        /// Completed fields in header order; the field being read stays in
        /// currentFieldBodyProcessor until the next field starts or GetResult runs.
        /// </summary>
        private readonly List<IHeaderField> fields = new List<IHeaderField>(32);
        /// <summary>
        /// Field name bytes so far, each cast straight to a char; the name is not trimmed, so
        /// whitespace before the colon stays in it.
        /// </summary>
        private readonly List<char> currentFieldName = new List<char>(64);

        private State state;
        private bool inQuotedString;
        /// <summary>
        /// Parenthesis nesting depth, so in "a (b (c) d) e" the d is still comment text; it is
        /// reset when a new field starts.
        /// </summary>
        private int inComment;
        private HeaderFieldBodyProcessor currentFieldBodyProcessor;

        private enum State
        {
            AtHeaderStart,
            InFieldName,
            InLeadingBodyWhitespace,
            InBodyNormal,
            InBodyQuotedPair,
            LastWasCarriageReturn,
            LastWasLineFeed
        }

        public int ProcessFirstLine(ArraySegment<byte> segment)
        {
            var input = segment.Offset;

            while (input < segment.Offset + segment.Count)
            {
                var b = segment.Array[input];
                // A CR at the very start ends the previous line and is handled below; any later CR
                // ends this call and is left for the next one.
                if (b == '\r' && input != segment.Offset)
                    break;

                switch (state)
                {
                    // CR and LF before the first field are skipped. Any other byte changes the
                    // state and is handled again, since continue skips the increment.
                    case State.AtHeaderStart:
                        switch (b)
                        {
                            case (byte)'\r':
                            case (byte)'\n':
                                break;
                            default:
                                state = State.InFieldName;
                                continue;
                        }
                        break;
                    case State.InFieldName:
                        if (b != ':')
                            currentFieldName.Add((char)b);
                        else
                        {
                            state = State.InLeadingBodyWhitespace;
                            // The body processor is chosen from the exact name bytes, and the name
                            // buffer is then cleared for the next field.
                            currentFieldBodyProcessor = HeaderFieldBodyProcessor.GetProcessor(new string(currentFieldName.ToArray()));
                            currentFieldName.Clear();
                        }
                        break;
                    // Spaces and tabs after the colon are dropped rather than passed to the field
                    // body.
                    case State.InLeadingBodyWhitespace:
                        switch (b)
                        {
                            case (byte)' ':
                            case (byte)'\t':
                                break;
                            default:
                                state = State.InBodyNormal;
                                continue;
                        }
                        break;
                    case State.InBodyNormal:
                        switch (b)
                        {
                            // Inside quotes a parenthesis is plain quoted text; otherwise it
                            // raises the nesting depth and is itself sent as comment text.
                            case (byte)'(':
                                if (inQuotedString)
                                    currentFieldBodyProcessor.ProcessQuotedBodyEvent(b, false);
                                else
                                {
                                    inComment++;
                                    currentFieldBodyProcessor.ProcessCommentBodyEvent(b);
                                }
                                break;
                            // A ")" with no open comment is passed as normal text, so inComment
                            // never goes below zero.
                            case (byte)')':
                                if (inQuotedString)
                                    currentFieldBodyProcessor.ProcessQuotedBodyEvent(b, false);
                                else if (inComment > 0)
                                {
                                    inComment--;
                                    currentFieldBodyProcessor.ProcessCommentBodyEvent(b);
                                }
                                else
                                    currentFieldBodyProcessor.ProcessNormalBodyEvent(b);
                                break;
                            // A backslash escapes only inside quotes or comments; there it is
                            // dropped and the next byte is sent as is, via InBodyQuotedPair.
                            case (byte)'\\':
                                if (inQuotedString || inComment > 0)
                                    state = State.InBodyQuotedPair;
                                else
                                    currentFieldBodyProcessor.ProcessNormalBodyEvent(b);
                                break;
                            // The CR is not passed on, and the byte after it is consumed by
                            // LastWasCarriageReturn without being checked.
                            case (byte)'\r':
                                state = State.LastWasCarriageReturn;
                                break;
                            // A quote inside a comment is plain comment text; otherwise each quote
                            // flips the quoted state and is sent with the delimiter flag set.
                            case (byte)'"':
                                if (inComment > 0)
                                    currentFieldBodyProcessor.ProcessCommentBodyEvent(b);
                                else
                                {
                                    inQuotedString = !inQuotedString;
                                    currentFieldBodyProcessor.ProcessQuotedBodyEvent(b, true);
                                }
                                break;
                            default:
                                if (inQuotedString)
                                    currentFieldBodyProcessor.ProcessQuotedBodyEvent(b, false);
                                else if (inComment > 0)
                                    currentFieldBodyProcessor.ProcessCommentBodyEvent(b);
                                else
                                    currentFieldBodyProcessor.ProcessNormalBodyEvent(b);
                                break;
                        }
                        break;
                    // The escaped byte, whatever it is, goes to quoted text inside quotes and to
                    // comment text otherwise.
                    case State.InBodyQuotedPair:
                        if (inQuotedString)
                            currentFieldBodyProcessor.ProcessQuotedBodyEvent(b, false);
                        else
                            currentFieldBodyProcessor.ProcessCommentBodyEvent(b);
                        state = State.InBodyNormal;
                        break;
                    case State.LastWasCarriageReturn:
                        state = State.LastWasLineFeed;
                        break;
                    // The first byte of a new line chooses between folding and a new field. In
                    // "Subject: a\r\n\tb" the tab is overwritten with a space in the caller's
                    // buffer and reprocessed, so the body goes on with a space where the line
                    // break was.
                    case State.LastWasLineFeed:
                        switch (b)
                        {
                            case (byte)' ':
                            case (byte)'\t':
                                segment.Array[input] = (byte)' ';
                                state = State.InBodyNormal;
                                break;
                            default:
                                // Any other byte ends the previous field and is reprocessed as the
                                // first byte of the next name; an open quote or comment does not
                                // carry over.
                                AddCurrentFieldIfValid();
                                state = State.InFieldName;
                                inQuotedString = false;
                                inComment = 0;
                                break;
                        }
                        continue;
                    default:
                        break;
                }

                input++;
            }
            return input;
        }

        public Header GetResult()
        {
            // The last field is still pending at the blank line, because the CR that starts that
            // line stops ProcessFirstLine before LastWasLineFeed can add it.
            AddCurrentFieldIfValid();
            // Lookup is by case-insensitive name and keeps repeated fields together in header
            // order.
            return new Header(fields.ToLookup(field => field.Name, StringComparer.OrdinalIgnoreCase));
        }

        private void AddCurrentFieldIfValid()
        {
            // Null before the first colon and right after a field is added, so no field is added
            // twice.
            if (currentFieldBodyProcessor != null)
            {
                fields.Add(currentFieldBodyProcessor.GetHeaderField());
                currentFieldBodyProcessor = null;
            }
        }
    }
}
