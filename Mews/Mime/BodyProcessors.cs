/*
 * Turns the collected content of one body into a Body of the matching kind. Each processor is
 * handed a transfer decoding by its base class and builds its result in GetResult. Message and
 * multipart content use the identity transformation. A message is parsed as a whole Message, and a
 * multipart body is cut on its boundary lines, with each piece parsed as a BodyPart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Mews.Mime {
    sealed class TextBodyProcessor : UnstructuredContentProcessor, ILineProcessor<Body> {
        readonly Encoding encoding;
        readonly TextBody result;

        internal TextBodyProcessor(EncodingTransformation encodingTransformation, Encoding encoding, string subtype, Disposition disposition)
            : this(encodingTransformation, encoding, new TextBody(subtype), disposition) { }

        internal TextBodyProcessor(EncodingTransformation encodingTransformation, Encoding encoding, Disposition disposition, FallbackReason fallbackReason)
            : this(encodingTransformation, encoding, new TextBody(fallbackReason), disposition) { }

        TextBodyProcessor(EncodingTransformation encodingTransformation, Encoding encoding, TextBody body, Disposition disposition)
            : base(encodingTransformation) {
            this.encoding = encoding;
            result = body;
            result.Disposition = disposition;
        }

        public Body GetResult() {
            result.Content = encoding.GetString(GetContent());
            return result;
        }
    }

    sealed class ImageBodyProcessor : UnstructuredContentProcessor, ILineProcessor<Body> {
        readonly string subtype;
        readonly Disposition disposition;

        internal ImageBodyProcessor(EncodingTransformation encodingTransformation, string subtype, Disposition disposition)
            : base(encodingTransformation) {
            this.subtype = subtype;
            this.disposition = disposition;
        }

        public Body GetResult() {
            return new ImageBody(subtype, GetContent()) { Disposition = disposition };
        }
    }

    /// <summary>
    /// Parses the content as the enclosed message.
    /// </summary>
    sealed class MessageBodyProcessor : UnstructuredContentProcessor, ILineProcessor<Body> {
        readonly string subtype;
        readonly Disposition disposition;

        internal MessageBodyProcessor(string subtype, Disposition disposition)
            : base(EncodingTransformation.Identity) {
            this.subtype = subtype;
            this.disposition = disposition;
        }

        public Body GetResult() {
            return new MessageBody(subtype, Message.Parse(new MemoryStream(GetContent()))) { Disposition = disposition };
        }
    }

    /// <summary>
    /// Splits the content on the boundary lines; each part is parsed as an entity. The preamble
    /// before the first boundary and the epilogue after the closing one are dropped.
    /// </summary>
    sealed class MultipartBodyProcessor : UnstructuredContentProcessor, ILineProcessor<Body> {
        readonly MultipartBody result;
        readonly string boundary;

        internal MultipartBodyProcessor(string subtype, Disposition disposition, string boundary)
            : this(new MultipartBody(subtype, null), disposition, boundary) { }

        internal MultipartBodyProcessor(Disposition disposition, FallbackReason fallbackReason, string boundary)
            : this(new MultipartBody("mixed", fallbackReason), disposition, boundary) { }

        MultipartBodyProcessor(MultipartBody body, Disposition disposition, string boundary)
            : base(EncodingTransformation.Identity) {
            result = body;
            result.Disposition = disposition;
            // Stored with its leading dashes, so a boundary parameter "x" matches the line "--x"
            // and the closing line "--x--".
            this.boundary = "--" + boundary;
        }

        public Body GetResult() {
            var content = GetContent();
            // Code page 28591 maps each byte to exactly one char, so an index into text is also a
            // byte offset into content, which AddPart slices.
            var text = Encoding.GetEncoding(28591).GetString(content);
            int partStart = -1;
            int lineStart = 0;
            while (lineStart <= text.Length) {
                int lineEnd = text.IndexOf('\n', lineStart);
                // TrimEnd drops the CR of a CRLF line and any trailing white space before the
                // comparison.
                var line = (lineEnd < 0 ? text.Substring(lineStart) : text.Substring(lineStart, lineEnd - lineStart)).TrimEnd();
                if (line == boundary || line == boundary + "--") {
                    // partStart is -1 until the first boundary, so the preamble never becomes a
                    // part. A part is added only when a later boundary line is found, so text
                    // after the last boundary line is never added.
                    if (partStart >= 0) {
                        // The line break before a boundary belongs to the boundary.
                        int partEnd = Math.Max(partStart, lineStart - (lineStart >= 2 && text[lineStart - 2] == '\r' ? 2 : 1));
                        // The Math.Max above keeps an empty part at count 0: after "--x\n--x",
                        // partStart is the start of the second line and lineStart - 1 is one
                        // before it.
                        AddPart(content, partStart, partEnd - partStart);
                    }

                    if (line != boundary) {
                        break;
                    }

                    // A part begins with the boundary line's CRLF, which the header processor skips
                    // as the end of the line before the header, so an empty line right after the
                    // boundary ends an empty header.
                    partStart = lineEnd < 0 ? text.Length : text[lineEnd - 1] == '\r' ? lineEnd - 1 : lineEnd + 1;
                }

                // The last line has no line feed; it was already checked above and nothing follows
                // it.
                if (lineEnd < 0) {
                    break;
                }

                lineStart = lineEnd + 1;
            }

            return result;
        }

        void AddPart(byte[] content, int index, int count) {
            // Parts of a digest get the digest flag, which changes their default body.
            var processor = new BodyPartProcessor(result.Subtype == "digest");
            // Each part is parsed from a stream over its own slice of content, without copying the
            // bytes.
            result.Parts.Add(ParseHelper.Parse(processor, new MemoryStream(content, index, count), 8192));
        }
    }
}
