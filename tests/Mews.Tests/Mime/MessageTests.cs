/*
 * Tests Message parsing and writing: multipart bodies and their parts, alternative and digest
 * bodies, enclosed messages, and fallbacks for content the parser does not recognise. A message
 * built in code is sent through WriteTo and Parse, and the fields and body must come back
 * unchanged. Lines must stay within length limits and long fields must be folded. A MessageVisitor
 * subclass records the order in which Accept walks the entity tree. MixedMessage is shared with
 * ProgramTests, where it supplies an article with an attachment.
 */
namespace Mews.Tests.Mime
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Mews.Mime;
    using Xunit;

    public sealed class MessageTests
    {
        /// <summary>
        /// Three parts share one boundary: quoted-printable ISO-8859-1 text with a soft line break,
        /// an inline image and an attached PDF, both in base64. The preamble and epilogue lie
        /// outside every part.
        /// </summary>
        internal const string MixedMessage =
            "Newsgroups: test.group\r\n" +
            "Subject: mixed\r\n" +
            "Content-Type: multipart/mixed; boundary=\"=-b1\"\r\n" +
            "\r\n" +
            "preamble\r\n" +
            "--=-b1\r\n" +
            "Content-Type: text/plain; charset=iso-8859-1\r\n" +
            "Content-Transfer-Encoding: quoted-printable\r\n" +
            "\r\n" +
            "Gr=FC=DFe, a long line that is=\r\n" +
            " continued   \r\n" +
            "> quoted\r\n" +
            "--=-b1\r\n" +
            "Content-Type: image/png\r\n" +
            "Content-Disposition: inline\r\n" +
            "Content-Transfer-Encoding: base64\r\n" +
            "\r\n" +
            "iVBO\r\n" +
            "Rw0K\r\n" +
            "--=-b1\r\n" +
            "Content-Type: application/pdf\r\n" +
            "Content-Disposition: attachment; filename=\"doc.pdf\"\r\n" +
            "Content-Transfer-Encoding: base64\r\n" +
            "\r\n" +
            "JVBERi0=\r\n" +
            "--=-b1--\r\n" +
            "epilogue\r\n";

        [Fact]
        public void ParseReadsAMultipartMessageThatAVisitorWalksInOrder()
        {
            var message = Message.Parse(HeaderTests.ToStream(MixedMessage));
            var visitor = new RecordingVisitor();
            message.Accept(visitor);

            Assert.Equal("mixed", message.Subject);
            // The multipart body is visited before its parts, and each part's BodyPart before its
            // body, in part order.
            Assert.Equal(new[] { "Message", "Multipart mixed", "BodyPart", "Text plain", "BodyPart", "Image png", "BodyPart", "Application pdf" }, visitor.Visits);
            var parts = ((MultipartBody)message.Body).Parts;
            // Quoted-printable is decoded from ISO-8859-1, and the soft break "=" at the line end
            // joins the two lines. The trailing spaces go, and the line break before the boundary
            // belongs to the boundary, not to the text.
            Assert.Equal("Grüße, a long line that is continued\r\n> quoted", ((TextBody)parts[0].Body).Content);
            // The two base64 lines are decoded as one stream across their line break.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A }, ((ImageBody)parts[1].Body).GetContentBytes());
            Assert.Equal(DispositionKind.Inline, parts[1].Body.Disposition.Kind);
            // GetContent returns the decoded bytes of the application part.
            Assert.Equal("%PDF-", Encoding.ASCII.GetString(((ApplicationBody)parts[2].Body).GetContent()));
            Assert.Equal("doc.pdf", parts[2].Body.Disposition.FileName);
            Assert.Equal(DispositionKind.Attachment, parts[2].Body.Disposition.Kind);
        }

        [Fact]
        public void AlternativeDigestAndEnclosedMessagesAreParsedAsEntities()
        {
            // An alternative body holds plain text, HTML, an enclosed message and a digest, and
            // the digest's second part has no part header at all.
            var message = Message.Parse(HeaderTests.ToStream(
                "Content-Type: multipart/alternative; boundary=alt\r\n\r\n" +
                "--alt\r\nContent-Type: text/plain\r\n\r\nplain\r\n" +
                "--alt\r\nContent-Type: text/html\r\n\r\n<p>html</p>\r\n" +
                "--alt\r\nContent-Type: message/rfc822\r\n\r\nSubject: inner\r\n\r\ninner body\r\n" +
                "--alt\r\nContent-Type: multipart/digest; boundary=d\r\n\r\n--d\r\nContent-ID: <p1@x>\r\n\r\nSubject: digested\r\n\r\nx\r\n--d\r\n\r\nSubject: no part header\r\n\r\ny\r\n--d--\r\n" +
                "--alt--\r\n"));

            var parts = ((MultipartBody)message.Body).Parts;
            Assert.Equal("alternative", message.Body.Subtype);
            Assert.Equal("plain", ((TextBody)parts[0].Body).Content);
            // text/html falls back to a TextBody that carries a fallback reason, so its content
            // can still be read as text.
            Assert.Equal(FallbackReasonKind.UnrecognizedTextSubtype, parts[1].Body.FallbackReason.Kind);
            Assert.Equal("<p>html</p>", ((TextBody)parts[1].Body).Content);
            // message/rfc822 becomes a MessageBody whose enclosed message is parsed in full.
            var inner = ((MessageBody)parts[2].Body).Message;
            Assert.Equal("inner", inner.Subject);
            Assert.Equal("inner body", ((TextBody)inner.Body).Content);
            // In a digest, a part without a Content-Type defaults to an enclosed message, so both
            // parts parse as messages.
            var digestParts = ((MultipartBody)parts[3].Body).Parts;
            Assert.Equal(2, digestParts.Count);
            Assert.Equal("digested", ((MessageBody)digestParts[0].Body).Message.Subject);
            // The part header is empty, and the enclosed message starts right after the blank
            // line.
            Assert.Empty(digestParts[1].Header.Fields);
            Assert.Equal("no part header", ((MessageBody)digestParts[1].Body).Message.Subject);
        }

        /// <summary>
        /// Each case gives a field that makes the body unrecognised, the expected FallbackReason
        /// kind, and the value it names. That value is the charset, the top-level type, the
        /// transfer encoding, the message subtype, or null when the boundary is missing.
        /// </summary>
        [Theory]
        [InlineData("Content-Type: text/plain; charset=x-unknown\r\n", FallbackReasonKind.UnrecognizedTextCharset, "x-unknown")]
        [InlineData("Content-Type: video/mp4\r\n", FallbackReasonKind.UnrecognizedMediaType, "video")]
        [InlineData("Content-Transfer-Encoding: x-uuencode\r\n", FallbackReasonKind.UnrecognizedContentTransferEncoding, "x-uuencode")]
        [InlineData("Content-Type: multipart/mixed\r\n", FallbackReasonKind.MissingMultipartBoundaryParameter, null)]
        [InlineData("Content-Type: message/partial\r\n", FallbackReasonKind.UnrecognizedMessageSubtype, "partial")]
        public void UnknownContentFallsBackToApplicationData(string field, FallbackReasonKind kind, string value)
        {
            // The body is kept as written, line end included, and is not decoded in any of the
            // cases.
            var body = (ApplicationBody)Message.Parse(HeaderTests.ToStream(field + "\r\nraw=41\r\n")).Body;

            Assert.Equal(kind, body.FallbackReason.Kind);
            Assert.Equal(value, body.FallbackReason.Value);
            Assert.Equal("raw=41\r\n", Encoding.ASCII.GetString(body.GetContent()));
        }

        [Fact]
        public void AnUnknownMultipartSubtypeIsSplitAsMixed()
        {
            // An unknown multipart subtype is still split at its boundary, and the body records a
            // fallback reason.
            var body = (MultipartBody)Message.Parse(HeaderTests.ToStream(
                "Content-Type: multipart/x-new; boundary=b\r\n\r\n--b\r\n\r\n--b\r\nContent-Type: text/plain\r\n\r\ntwo\r\n--b--\r\n")).Body;

            Assert.Equal(FallbackReasonKind.UnrecognizedMultipartSubtype, body.FallbackReason.Kind);
            Assert.Equal(2, body.Parts.Count);
            // The first part has neither header nor content, so it is read as plain text with
            // empty content.
            Assert.Equal(string.Empty, ((TextBody)body.Parts[0].Body).Content);
            Assert.Equal("two", ((TextBody)body.Parts[1].Body).Content);
        }

        [Fact]
        public void ABuiltMessageIsWrittenAndParsesBackToTheSameFieldsAndBody()
        {
            var message = new Message();
            message.Fields.Add(new UnstructuredHeaderField("Newsgroups") { Body = "test.group" });
            var from = new AddressListHeaderField("From");
            from.Addresses.Add(new Address("Jörg Müller", "joerg@example.com"));
            message.Fields.Add(from);
            var references = new ReferencesHeaderField("References");
            references.References.Add("<1@x>");
            references.References.Add("<2@x>");
            message.Fields.Add(references);
            message.Subject = "Grüße aus Zürich";
            message.MessageId = "<id@x>";
            message.Date = new DateTime(2010, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // Non-ASCII text, a line with " = " and a trailing space, and a 100-character line
            // test how the body is encoded and wrapped.
            message.Body = new TextBody("plain") { Content = "Grüße,\r\nline two = 2 \r\n" + new string('x', 100) + "\r\n" };

            var written = new MemoryStream();
            message.WriteTo(written);
            var text = Encoding.ASCII.GetString(written.ToArray());
            var parsed = Message.Parse(new MemoryStream(written.ToArray()));

            // The date is written with a weekday, a two-digit day and a +0000 zone.
            Assert.Contains("\r\nDate: Thu, 06 May 2010 07:08:09 +0000\r\n", text);
            // Splitting on LF leaves the CR on each line, so the limit of 79 allows 78 characters
            // of text.
            Assert.DoesNotContain(text.Split('\n'), line => line.Length > 79);
            Assert.Equal("test.group", ((UnstructuredHeaderField)parsed.Fields["Newsgroups"].Single()).Body);
            Assert.Equal(new Address("Jörg Müller", "joerg@example.com"), parsed.FromField.Addresses.Single());
            Assert.Equal(new[] { "<1@x>", "<2@x>" }, ((ReferencesHeaderField)parsed.Fields["References"].Single()).References);
            Assert.Equal("Grüße aus Zürich", parsed.Subject);
            Assert.Equal("<id@x>", parsed.MessageId);
            Assert.Equal(message.Date, parsed.Date);
            Assert.Equal(((TextBody)message.Body).Content, ((TextBody)parsed.Body).Content);
        }

        [Fact]
        public void LongFieldsAreFoldedAtWhiteSpaceAndReadBackUnfolded()
        {
            // Forty four-letter words joined by single spaces make a 199-character subject, too
            // long for one line.
            var subject = string.Join(" ", Enumerable.Repeat("word", 40));
            var message = new Message { Subject = subject };
            var written = new MemoryStream();
            message.WriteTo(written);
            var lines = Encoding.ASCII.GetString(written.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);

            Assert.True(lines.Length > 3);
            // Splitting on CRLF drops the line ends, so each line holds at most 78 characters.
            Assert.All(lines, line => Assert.True(line.Length <= 78));
            // Each line after the first, up to the blank line, starts with a space, which marks it
            // as a folded continuation.
            Assert.All(lines.Skip(1).TakeWhile(line => line.Length > 0), line => Assert.StartsWith(" ", line));
            // Unfolding removes the line breaks but keeps the spaces, giving back the original
            // subject.
            Assert.Equal(subject, Message.Parse(new MemoryStream(written.ToArray())).Subject);
        }

        /// <summary>
        /// The cases need quoting (comma, parentheses, quote, backslash and other specials),
        /// non-ASCII text, a "Re: " prefix before encoded text, and emoji. Each emoji takes two
        /// UTF-16 units, and encoded words must not split those units.
        /// </summary>
        [Theory]
        [InlineData("Doe, Jane")]
        [InlineData("Dr. Who (Time Lord)")]
        [InlineData("O'Neil [ops]: \"Jack\" \\ 1")]
        [InlineData("Grüße aus Köln – naïve café à la crème")]
        [InlineData("Re: Grüße aus Köln – naïve café à la crème")]
        [InlineData("😀 Smile, Jörg! 😀 Smile, Jörg! 😀 Smile, Jörg! 😀 Smile, Jörg!")]
        public void NamesAndSubjectsAreWrittenWithinLinesOf76AndReadBackTheSame(string text)
        {
            var message = new Message { Subject = text };
            var from = new AddressListHeaderField("From");
            from.Addresses.Add(new Address(text, "jane@example.org"));
            message.Fields.Add(from);
            var written = new MemoryStream();
            message.WriteTo(written);
            var parsed = Message.Parse(new MemoryStream(written.ToArray()));

            // Lines split on LF keep their CR, so 77 allows 76 characters of text, and the line
            // itself serves as the failure message.
            Assert.All(Encoding.ASCII.GetString(written.ToArray()).Split('\n'), line => Assert.True(line.Length <= 77, line));
            Assert.Equal(text, parsed.Subject);
            // The same text must also survive as a display name, where quoting rules differ from
            // an unstructured subject.
            Assert.Equal(new Address(text, "jane@example.org"), parsed.FromField.Addresses.Single());
        }

        /// <summary>
        /// Records one label for each visited node. The leaf overrides only record, while the
        /// message, body part and multipart overrides record and then call the base method.
        /// </summary>
        private sealed class RecordingVisitor : MessageVisitor
        {
            internal readonly List<string> Visits = new List<string>();

            public override void OnVisit(Message visitable)
            {
                this.Visits.Add("Message");
                base.OnVisit(visitable);
            }

            public override void OnVisit(BodyPart visitable)
            {
                this.Visits.Add("BodyPart");
                base.OnVisit(visitable);
            }

            public override void OnVisit(MultipartBody visitable)
            {
                this.Visits.Add("Multipart " + visitable.Subtype);
                base.OnVisit(visitable);
            }

            public override void OnVisit(TextBody visitable)
            {
                this.Visits.Add("Text " + visitable.Subtype);
            }

            public override void OnVisit(ImageBody visitable)
            {
                this.Visits.Add("Image " + visitable.Subtype);
            }

            public override void OnVisit(ApplicationBody visitable)
            {
                this.Visits.Add("Application " + visitable.Subtype);
            }
        }
    }
}
