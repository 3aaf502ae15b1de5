/*
 * Tests Header.Parse on raw header text: each field kind it recognises, folded lines, encoded
 * words, address lists with groups and comments, dates with zones, and parameter lists. ToStream,
 * also used by MessageTests, turns test text into a UTF-8 stream. Parse consumes the blank line
 * that ends the header and leaves the stream at the body. Field and parameter names are looked up
 * regardless of case.
 */
namespace Mews.Tests.Mime
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Mews.Mime;
    using Xunit;

    public sealed class HeaderTests
    {
        internal static MemoryStream ToStream(string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void ParseReadsEachFieldKindAndLeavesTheStreamAtTheBody()
        {
            var stream = ToStream(
                "Subject: =?UTF-8?Q?Gr=C3=BC=C3=9Fe?=\r\n" +
                " aus Bern\r\n" +
                "From: \"Doe, John\" (work) <john@example.com>\r\n" +
                "Date: Tue, 1 Jul 2003 10:52:37 +0200\r\n" +
                "References: <a@x> <b@x>\r\n" +
                "\t<c@x>\r\n" +
                "Content-Type: text/plain; charset=\"utf-8\"; format=flowed\r\n" +
                "Comments: one\r\n" +
                "COMMENTS: two\r\n" +
                "\r\n" +
                "body\r\n");

            var header = Header.Parse(stream);

            // The encoded word is decoded, and the folded continuation is joined with a single
            // space.
            Assert.Equal("Grüße aus Bern", header.Subject);
            var from = (AddressListHeaderField)header.FromField;
            // The display name loses its quotes, and the comment "(work)" is dropped.
            Assert.Equal(new Address("Doe, John", "john@example.com"), from.Addresses.Single());
            // The +0200 offset is subtracted, so 10:52:37 local time becomes 08:52:37 UTC.
            Assert.Equal(new DateTime(2003, 7, 1, 8, 52, 37, DateTimeKind.Utc), header.Date);
            // The tab-folded continuation still yields the third reference.
            Assert.Equal(new[] { "<a@x>", "<b@x>", "<c@x>" }, header.References);
            Assert.Equal("text/plain", header.ContentTypeField.Value);
            // Parameter names match whatever their case, and the quotes around values are removed.
            Assert.Equal("utf-8", header.ContentTypeField.Parameters["CHARSET"]);
            Assert.Equal("flowed", header.ContentTypeField.Parameters["format"]);
            // Fields whose names differ only in case are collected together, in header order.
            Assert.Equal(new[] { "one", "two" }, header.Fields["comments"].Cast<UnstructuredHeaderField>().Select(field => field.Body));
            // After Parse, the stream stands right after the blank line.
            Assert.Equal("body\r\n", new StreamReader(stream).ReadToEnd());
        }

        /// <summary>
        /// Adjacent encoded words join without the space between them, and underscores in Q
        /// encoding decode to spaces. An unknown charset and an encoded word this long stay
        /// literal, and parentheses and quotes are plain text in an unstructured field.
        /// </summary>
        [Theory]
        [InlineData("=?iso-8859-1?B?R3L832U=?= =?utf-8?q?_und_mehr?=", "Grüße und mehr")]
        [InlineData("a =?unknown?Q?x?= b", "a =?unknown?Q?x?= b")]
        [InlineData("=?utf-8?Q?xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx?=", "=?utf-8?Q?xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx?=")]
        [InlineData("(not a comment) \"quoted\" text", "(not a comment) \"quoted\" text")]
        public void UnstructuredFieldsDecodeEncodedWordsAndKeepTheRest(string body, string expected)
        {
            Assert.Equal(expected, Header.Parse(ToStream("Subject: " + body + "\r\n\r\n")).Subject);
        }

        [Fact]
        public void AddressFieldsReadMailboxesCommentsAndGroups()
        {
            var header = Header.Parse(ToStream(
                "To: =?utf-8?Q?J=C3=B6rg?= <j@x>, k@x (Kay), plain@x\r\n" +
                "Cc: undisclosed-recipients:;\r\n" +
                "Bcc: A Group: a@example.com;, B Group: b@example.com;\r\n" +
                "Resent-To: One: a@x;, Two:;, c@x\r\n\r\n"));

            // The results are a decoded display name, a trailing comment used as the name and a
            // bare address with a null name.
            Assert.Equal(
                new[] { new Address("Jörg", "j@x"), new Address("Kay", "k@x"), new Address(null, "plain@x") },
                ((AddressListHeaderField)header.Fields["To"].Single()).Addresses);
            // A group with no members yields one Address that holds only the group's name.
            Assert.Equal(new Address("undisclosed-recipients"), ((AddressListHeaderField)header.Fields["Cc"].Single()).Addresses.Single());
            // The same field also reads as an UnstructuredHeaderField, whose Body is the decoded
            // text with the comment kept.
            Assert.Equal("Jörg <j@x>, k@x (Kay), plain@x", ((UnstructuredHeaderField)header.Fields["To"].Single()).Body);
            // A group with members yields those members without the group's name.
            Assert.Equal(
                new[] { new Address(null, "a@example.com"), new Address(null, "b@example.com") },
                ((AddressListHeaderField)header.Fields["Bcc"].Single()).Addresses);
            // The list mixes One's member, the empty group Two as a name-only Address, and a plain
            // address.
            Assert.Equal(
                new[] { new Address(null, "a@x"), new Address("Two"), new Address(null, "c@x") },
                ((AddressListHeaderField)header.Fields["Resent-To"].Single()).Addresses);
        }

        [Theory]
        [InlineData("Content-Description: A photo of =?utf-8?Q?M=C3=BCnchen?= at night", "A photo of München at night")]
        [InlineData("Content-Description: one; two=2", "one; two=2")]
        public void OnlyTheThreeParameterizedContentFieldsAreReadAsParameterized(string field, string expected)
        {
            // Content-Description is unstructured, so the semicolon and "=" stay text while
            // encoded words are still decoded.
            var header = Header.Parse(ToStream(field + "\r\n\r\n"));

            Assert.Equal(expected, ((UnstructuredHeaderField)header.Fields["Content-Description"].Single()).Body);
        }

        /// <summary>
        /// For -0430, 10:52 plus 4:30 gives 15:22 UTC. GMT adds nothing and its trailing comment is
        /// ignored, and EST is five hours behind, giving 15:52.
        /// </summary>
        [Theory]
        [InlineData("1 Jul 2003 10:52:37 -0430", 15, 22)]
        [InlineData("Tue, 01 Jul 2003 10:52 GMT (comment)", 10, 52)]
        [InlineData("Tue, 1 Jul 2003 10:52:37 EST", 15, 52)]
        public void DatesAreReadWithTheirZones(string date, int hour, int minute)
        {
            var parsed = Header.Parse(ToStream("Date: " + date + "\r\n\r\n")).Date.Value;
            // The seconds come from the parsed value because the GMT case has none.
            Assert.Equal(new DateTime(2003, 7, 1, hour, minute, parsed.Second, DateTimeKind.Utc), parsed);
        }

        [Fact]
        public void ParametersAcceptQuotedStringsCommentsAndAnyCase()
        {
            // The comment after the value is skipped, the upper-case FILENAME still matches, and
            // the semicolon inside the quotes stays in the file name.
            var header = Header.Parse(ToStream("Content-Disposition: attachment (saved); FILENAME=\"a b;c.pdf\"\r\n\r\n"));

            Assert.Equal("attachment", header.ContentDispositionField.Value);
            Assert.Equal("a b;c.pdf", header.ContentDispositionField.Parameters["filename"]);
            // Subject is null when the header has no Subject field.
            Assert.Null(header.Subject);
        }
    }
}
