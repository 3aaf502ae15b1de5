/*
 * Parses one MIME entity in two phases, taking byte segments that each start at a line and
 * returning the array index where processing stopped. While in the header phase, each segment goes
 * to a HeaderProcessor. Once it reports the blank line that ends the header, the header is built.
 * Its Content-Transfer-Encoding, Content-Type and Content-Disposition fields then pick a body
 * processor, whose ProcessFirstLine becomes the state for later segments. Unrecognized encodings,
 * media types, subtypes or charsets still yield a processor, one that carries a FallbackReason.
 * Subclasses can replace the processor used when there is no Content-Type.
 */
using System;
using System.Globalization;
using System.Text;

namespace Mews.Mime
{
    internal abstract class EntityProcessor : StateMachine<ArraySegment<byte>, int>
    {
        private readonly HeaderProcessor headerProcessor = new HeaderProcessor();
        /// <summary>
        /// Built from headerProcessor on first read of the Header property and cached from then on.
        /// </summary>
        private Header header;
        /// <summary>
        /// Null until the header has ended; after that, the state machine sends segments to this
        /// processor.
        /// </summary>
        private ILineProcessor<IBody> bodyProcessor;

        internal EntityProcessor()
        {
            State = InHeader;
        }

        /// <summary>
        /// Building the header also adds the field still pending in headerProcessor, and the result
        /// is cached. Reading this before the header has ended would therefore freeze it without
        /// the fields that follow.
        /// </summary>
        protected Header Header
        {
            get
            {
                if (header == null)
                {
                    header = headerProcessor.GetResult();
                }
                return header;
            }
        }

        /// <summary>
        /// Returns null while still in the header phase, because no body processor has been chosen
        /// yet.
        /// </summary>
        protected IBody GetEntityBody()
        {
            return bodyProcessor == null ? null : bodyProcessor.GetResult();
        }

        /// <summary>
        /// Used only when the entity has no Content-Type field: the body is read as ASCII text,
        /// decoded by whichever transfer encoding was chosen.
        /// </summary>
        protected virtual ILineProcessor<IBody> CreateDefaultBodyProcessor(EncodingTransformation encodingTransformation, Disposition disposition)
        {
            return new TextBodyProcessor(
                encodingTransformation, 
                Encoding.ASCII, 
                disposition, 
                null);
        }

        private int InHeader(ArraySegment<byte> ev)
        {
            var beginningOfLastLine = headerProcessor.ProcessFirstLine(ev);

            // The returned index is at the second byte of the segment and that segment begins with
            // CR, so it held only a CRLF: the next line is the empty line that ends the header, or
            // the data end there.
            var headerEnded = beginningOfLastLine - ev.Offset == 2 && ev.Array[ev.Offset] == '\r';

            if (headerEnded)
            {
                // Reading Header here is what builds the header, so the last field, still pending
                // in headerProcessor, is included. The factory is passed as a delegate so that a
                // subclass override is the one used.
                bodyProcessor = GetBodyProcessor(Header.ContentTypeField, Header.ContentTransferEncodingField, GetDisposition(Header), CreateDefaultBodyProcessor);
                // Later events go straight to the body processor; the blank line that ends the
                // header begins at the returned index.
                State = bodyProcessor.ProcessFirstLine;
            }
            return beginningOfLastLine;
        }

        private static ILineProcessor<IBody> GetBodyProcessor(ParameterizedHeaderField contentType, ParameterizedHeaderField contentTransferEncoding, Disposition disposition, Func<EncodingTransformation, Disposition, ILineProcessor<IBody>> createDefaultBodyProcessor)
        {
            // With no Content-Transfer-Encoding field the body is not decoded, the same as 7bit.
            if (contentTransferEncoding != null)
            {
                // Lowercased first, so "Base64" and "BASE64" both select base64 decoding.
                var transferEncoding = contentTransferEncoding.Value.ToLower(CultureInfo.InvariantCulture);
                switch (transferEncoding)
                {
                    case "7bit":
                    case "8bit":
                    case "binary":
                        // These three need no decoding, so they leave the switch and reach the
                        // Identity call below.
                        break;
                    case "quoted-printable":
                        return GetBodyProcessor(contentType, disposition, createDefaultBodyProcessor, EncodingTransformation.QuotedPrintable);
                    case "base64":
                        return GetBodyProcessor(contentType, disposition, createDefaultBodyProcessor, EncodingTransformation.Base64);
                    default:
                        // With an unknown transfer encoding, the Content-Type is never looked at
                        // and the body is kept undecoded as application data, with the encoding
                        // name recorded.
                        return new ApplicationBodyProcessor(EncodingTransformation.Identity, disposition, new FallbackReason(FallbackReasonKind.UnrecognizedContentTransferEncoding, transferEncoding));
                }
            }

            return GetBodyProcessor(contentType, disposition, createDefaultBodyProcessor, EncodingTransformation.Identity);
        }

        private static ILineProcessor<IBody> GetBodyProcessor(
            ParameterizedHeaderField contentType, 
            Disposition disposition,
            Func<EncodingTransformation, Disposition, ILineProcessor<IBody>> createDefaultBodyProcessor,
            EncodingTransformation encodingTransformation)
        {
            // With no Content-Type, the overridable factory decides; by default the body is ASCII
            // text.
            if (contentType == null)
                return createDefaultBodyProcessor(encodingTransformation, disposition);

            var mediaType = contentType.Value.ToLower(CultureInfo.InvariantCulture).Split('/');
            // Ensures a subtype slot exists: "text" with no slash becomes ["text", null], and
            // "a/b/c" is cut to ["a", "b"]. Either way mediaType[1] can be read below.
            Array.Resize(ref mediaType, 2);
            switch (mediaType[0])
            {
                case "application":
                    return new ApplicationBodyProcessor(encodingTransformation, mediaType[1], disposition);
                case "image":
                    return new ImageBodyProcessor(encodingTransformation, mediaType[1], disposition);
                case "message":
                    // Only rfc822 gets a message processor, and it is given no transformation;
                    // other message subtypes are kept as application data.
                    if (mediaType[1] == "rfc822")
                        return new MessageBodyProcessor(mediaType[1], disposition);
                    return new ApplicationBodyProcessor(encodingTransformation, disposition, new FallbackReason(FallbackReasonKind.UnrecognizedMessageSubtype, mediaType[1]));
                case "multipart":
                    string boundary;
                    // A multipart body cannot be split without its boundary, so it is kept whole
                    // as application data.
                    if (!contentType.Parameters.TryGetValue("boundary", out boundary))
                        return new ApplicationBodyProcessor(encodingTransformation, disposition, new FallbackReason(FallbackReasonKind.MissingMultipartBoundaryParameter, null));
                    switch (mediaType[1])
                    {
                        case "mixed":
                        case "alternative":
                        case "digest":
                        case "parallel":
                            return new MultipartBodyProcessor(mediaType[1], disposition, boundary);
                        default:
                            // Unknown multipart subtypes are still split on the boundary, but
                            // marked with a fallback reason naming the subtype.
                            return new MultipartBodyProcessor(disposition, new FallbackReason(FallbackReasonKind.UnrecognizedMultipartSubtype, mediaType[1]), boundary);
                    }
                case "text":
                    string charset;
                    // The result of TryGetValue is ignored; charset is passed on whether or not
                    // the parameter was found.
                    contentType.Parameters.TryGetValue("charset", out charset);
                    var textEncoding = EncodingHelper.GetEncoding(charset);
                    // If no encoding is found for the charset, the text cannot be decoded, so the
                    // body falls back to application data and records the charset.
                    if (textEncoding == null)
                        return new ApplicationBodyProcessor(encodingTransformation, disposition, new FallbackReason(FallbackReasonKind.UnrecognizedTextCharset, charset));
                    switch (mediaType[1])
                    {
                        case "plain":
                            return new TextBodyProcessor(encodingTransformation, textEncoding, mediaType[1], disposition);
                        default:
                            // Text subtypes other than plain are still decoded as text, with a
                            // fallback reason naming the subtype.
                            return new TextBodyProcessor(encodingTransformation, textEncoding, disposition, new FallbackReason(FallbackReasonKind.UnrecognizedTextSubtype, mediaType[1]));
                    }

                default:
                    // Any other top-level type is kept as application data, recording that type.
                    return new ApplicationBodyProcessor(encodingTransformation, disposition, new FallbackReason(FallbackReasonKind.UnrecognizedMediaType, mediaType[0]));
            }
        }
        private static Disposition GetDisposition(Header header)
        {
            var contentDisposition = header.ContentDispositionField;
            // With no Content-Disposition field the result is null, not a default kind.
            if (contentDisposition == null)
                return null;

            string filename;
            contentDisposition.Parameters.TryGetValue("filename", out filename);
            // Only "inline", in any case, counts as inline; every other value, unknown ones
            // included, becomes an attachment.
            return new Disposition(
                contentDisposition.Value.ToLower(CultureInfo.InvariantCulture) == "inline" ? DispositionKind.Inline : DispositionKind.Attachment,
                filename);
        }
    }
}
