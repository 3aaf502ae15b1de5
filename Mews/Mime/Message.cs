/*
 * Holds a message's header fields and body. Parse fills it through ParseHelper with a
 * MessageProcessor, and the internal constructor copies in the parsed fields. Subject, MessageId
 * and Date each read and change only the first field of their name. WriteTo writes the stored
 * fields in their collection's order. With a text body it drops the stored Content- and
 * MIME-Version fields and writes fresh ones built from the body, followed by the empty line and
 * the content passed through FixLineEndingsStream.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Mews.IO;

namespace Mews.Mime {
    /// <summary>
    /// A mail or news message: its header fields and its body. It is parsed from a stream, or built
    /// and written to one.
    /// </summary>
    public sealed class Message {
        readonly HeaderFieldCollection fields = new HeaderFieldCollection();

        public Message() { }

        /// <summary>
        /// Every field of the parsed header is copied, the groupings flattened in order, so
        /// repeated fields such as several Received lines all stay.
        /// </summary>
        internal Message(Header header, Body body) {
            foreach (var grouping in header.Fields) {
                foreach (var field in grouping) {
                    fields.Add((HeaderField)field);
                }
            }

            Body = body;
        }

        public HeaderFieldCollection Fields { get { return fields; } }

        public Body Body { get; set; }

        public string Subject {
            get { return GetUnstructured("Subject"); }
            set { SetUnstructured("Subject", value); }
        }

        public string MessageId {
            get { return GetUnstructured("Message-ID"); }
            set { SetUnstructured("Message-ID", value); }
        }

        public DateTime? Date {
            get {
                // A first Date field of another type gives null here even if a later one would
                // parse.
                var field = fields["Date"].FirstOrDefault() as DateHeaderField;
                return field == null ? null : (DateTime?)field.DateUtc;
            }

            set {
                var field = fields["Date"].FirstOrDefault() as DateHeaderField;
                // Null calls Remove with the name; any other value is stored as UTC, so a local
                // 14:00 at UTC+2 is kept as 12:00, and a value of unspecified kind is taken as
                // local by ToUniversalTime.
                if (value == null) {
                    fields.Remove("Date");
                } else if (field != null) {
                    field.DateUtc = value.Value.ToUniversalTime();
                } else {
                    fields.Add(new DateHeaderField("Date") { DateUtc = value.Value.ToUniversalTime() });
                }
            }
        }

        public AddressListHeaderField FromField {
            get { return fields["From"].FirstOrDefault() as AddressListHeaderField; }
        }

        public void Accept(MessageVisitor visitor) {
            visitor.OnVisit(this);
        }

        public static Message Parse(Stream stream) {
            // 8192 is the buffer size, so each segment the processor sees holds a whole line or up
            // to 8192 bytes of a longer one.
            return ParseHelper.Parse<MessageProcessor, Message>(stream, 8192);
        }

        /// <summary>
        /// Writes the header fields, then the body with CRLF line endings. A text body is written in
        /// UTF-8, quoted-printable where a line needs it; its Content-Type keeps the other
        /// parameters of the field it had.
        /// </summary>
        public void WriteTo(Stream stream) {
            var textBody = Body as TextBody;
            // The check comes before anything is written, so a body of another type leaves the
            // stream untouched.
            if (Body != null && textBody == null) {
                throw new NotSupportedException("Only a text body can be written.");
            }

            foreach (var field in fields.SelectMany(grouping => grouping)) {
                // With a text body the stored content fields are skipped, since they are rewritten
                // below; with no body every field goes out as it is.
                if (textBody == null || !IsContentField(field.Name)) {
                    field.WriteTo(stream);
                }
            }

            byte[] content = null;
            if (textBody != null) {
                content = Encoding.UTF8.GetBytes(textBody.Content ?? string.Empty);
                // UTF-8 turns every non-ASCII character into bytes of 128 or more, so "café"
                // selects quoted-printable; so does a line of over 998 characters, counted in the
                // string split on LF, which includes a CR.
                var quotedPrintable = content.Any(b => b > 126) || (textBody.Content ?? string.Empty).Split('\n').Any(line => line.Length > 998);
                // Only the subtype comes from the body; the old field's value is dropped and its
                // parameters are copied below.
                var contentType = new ParameterizedHeaderField("Content-Type") { Value = "text/" + textBody.Subtype };
                var oldContentType = fields["Content-Type"].FirstOrDefault() as ParameterizedHeaderField;
                if (oldContentType != null) {
                    foreach (var parameter in oldContentType.Parameters) {
                        contentType.Parameters[parameter.Key] = parameter.Value;
                    }
                }

                // Set after the copy, so an old charset such as iso-8859-1 is replaced, matching
                // the UTF-8 bytes written.
                contentType.Parameters["charset"] = "utf-8";
                new UnstructuredHeaderField("MIME-Version") { Body = "1.0" }.WriteTo(stream);
                contentType.WriteTo(stream);
                new ParameterizedHeaderField("Content-Transfer-Encoding") { Value = quotedPrintable ? "quoted-printable" : "8bit" }.WriteTo(stream);
                if (quotedPrintable) {
                    content = EncodeQuotedPrintable(content);
                }
            }

            // The empty line ending the header is written even when there is no body.
            stream.Write(new[] { (byte)'\r', (byte)'\n' }, 0, 2);
            if (content != null) {
                using (var fixLineEndings = new FixLineEndingsStream(new ForwardingStream(stream))) {
                    fixLineEndings.Write(content, 0, content.Length);
                }
            }
        }

        static bool IsContentField(string name) {
            // Compared without case, so "content-type" and "Mime-Version" are matched too.
            return name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "MIME-Version", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lines are kept; bytes outside printable ASCII, "=" and white space at a line's end are
        /// written as "=XX", and lines longer than 76 characters get soft breaks.
        /// </summary>
        static byte[] EncodeQuotedPrintable(byte[] content) {
            var output = new StringBuilder(content.Length * 2);
            int lineLength = 0;
            for (int i = 0; i < content.Length; i++) {
                byte b = content[i];
                // CR and LF pass through unencoded and start a new count, which keeps the text's
                // own lines.
                if (b == '\r' || b == '\n') {
                    output.Append((char)b);
                    lineLength = 0;
                    continue;
                }

                // White space at a line's end is encoded, so that it survives readers that strip
                // trailing white space.
                bool atLineEnd = i + 1 == content.Length || content[i + 1] == '\r' || content[i + 1] == '\n';
                var encoded = b > 126 || b == '=' || (b < 32 && b != '\t') || ((b == ' ' || b == '\t') && atLineEnd)
                    ? "=" + b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)
                    : ((char)b).ToString();
                // 75 leaves room for the "=" of a soft break, keeping lines within 76; an escape
                // such as "=C3" is checked whole, so it is never split: with 74 characters on the
                // line, 74 + 3 > 75 breaks first.
                if (lineLength + encoded.Length > 75) {
                    output.Append("=\r\n");
                    lineLength = 0;
                }

                output.Append(encoded);
                lineLength += encoded.Length;
            }

            // Every character appended is ASCII, so this conversion loses nothing.
            return Encoding.ASCII.GetBytes(output.ToString());
        }

        string GetUnstructured(string name) {
            var field = fields[name].FirstOrDefault() as UnstructuredHeaderField;
            return field == null ? null : field.Body;
        }

        void SetUnstructured(string name, string value) {
            // If the first field of the name has another type, it stays and a new unstructured
            // field is added after it.
            var field = fields[name].FirstOrDefault() as UnstructuredHeaderField;
            if (value == null) {
                fields.Remove(name);
            } else if (field != null) {
                field.Body = value;
            } else {
                fields.Add(new UnstructuredHeaderField(name) { Body = value });
            }
        }
    }
}
