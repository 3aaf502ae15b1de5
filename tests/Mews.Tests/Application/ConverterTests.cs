/*
 * Tests the converters on parsed messages. HtmlConverter.ToHtml turns a message into an XHTML
 * page, with quote levels as nested blockquotes and attachments and pictures as files in the given
 * directory. For a plain message it gives the page text; for one with attachments it gives a file
 * URL to the page. TextConverter.ToText gives the text quoted to a given level.
 */
namespace Mews.Tests.Application
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Mews.Application;
    using Mews.Mime;
    using Mews.Tests.Mime;
    using Xunit;

    public sealed class ConverterTests
    {
        private static readonly XNamespace Xhtml = "http://www.w3.org/1999/xhtml";

        /// <summary>
        /// The header ends at the empty line; the body has an unquoted line, one line quoted once,
        /// two quoted twice and an indented line.
        /// </summary>
        private const string QuotingMessage =
            "Newsgroups: test.group\r\nFrom: Anna <anna@example.test>\r\nSubject: Quotes\r\n" +
            "Date: Tue, 1 Jul 2003 10:52:37 +0000\r\n\r\n" +
            "Hello\r\n> first\r\n>> second\r\n>> third\r\n  indented\r\n";

        [Fact]
        public void ATextMessageIsAPageWithItsHeaderAndQuotesAsNestedBlockquotes()
        {
            bool hasAttachments;
            var html = HtmlConverter.ToHtml(Message.Parse(HeaderTests.ToStream(QuotingMessage)), Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), out hasAttachments);
            // Parsing from the html element on leaves the DOCTYPE out of the XML.
            var page = XDocument.Parse(html.Substring(html.IndexOf("<html", StringComparison.Ordinal)));

            Assert.False(hasAttachments);
            Assert.StartsWith("<!DOCTYPE html", html);
            // The header divs sit inside one div, in this order.
            Assert.Equal(new[] { "groups", "sent", "from", "subject" }, page.Descendants(Xhtml + "div").Where(div => div.Parent.Name == Xhtml + "div").Select(div => (string)div.Attribute("id")));
            // Only the display name is shown, not the address.
            Assert.Equal("Anna", Div(page, "from"));
            Assert.Equal("test.group", Div(page, "groups"));
            Assert.Null(page.Descendants(Xhtml + "div").SingleOrDefault(div => (string)div.Attribute("id") == "attachments"));
            var paragraphs = page.Descendants(Xhtml + "p").ToList();
            // Five body lines make four paragraphs, because the two ">>" lines share one paragraph
            // at depth 2.
            Assert.Equal(new[] { 0, 1, 2, 0 }, paragraphs.Select(p => p.Ancestors(Xhtml + "blockquote").Count()));
            // The shared paragraph keeps each line as its own text node, with the quote marks
            // removed.
            Assert.Equal("second third", string.Join(" ", paragraphs[2].Nodes().OfType<XText>().Select(text => text.Value.Trim()).Where(text => text.Length > 0)));
            // Leading spaces become no-break spaces, so the indent survives in HTML.
            Assert.Contains("\u00A0\u00A0indented", paragraphs[3].Value);
        }

        [Fact]
        public void AttachmentsAndPicturesAreFilesBesideThePage()
        {
            var tempDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            bool hasAttachments;
            var url = HtmlConverter.ToHtml(Message.Parse(HeaderTests.ToStream(MessageTests.MixedMessage)), tempDirectory, out hasAttachments);
            try
            {
                Assert.True(hasAttachments);
                // With attachments, the result is a file URL to a page inside the directory.
                Assert.StartsWith("file://" + tempDirectory + "/", url);
                var page = XDocument.Load(new Uri(url).LocalPath, LoadOptions.None);
                var picture = (string)page.Descendants(Xhtml + "img").Single().Attribute("src");
                Assert.EndsWith(".png", picture);
                // The picture file holds the image part's bytes.
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A }, File.ReadAllBytes(Path.Combine(tempDirectory, picture)));
                Assert.Equal("doc.pdf", (string)page.Descendants(Xhtml + "a").Single().Attribute("href"));
                Assert.True(File.Exists(Path.Combine(tempDirectory, "doc.pdf")));
                // Three files: the page, the picture and the document.
                Assert.Equal(3, Directory.GetFiles(tempDirectory).Length);
            }
            finally
            {
                // The files are left in the directory, so the test deletes it.
                Directory.Delete(tempDirectory, true);
            }
        }

        [Fact]
        public void TheFollowupTextQuotesTheTextOfTheFirstAlternative()
        {
            var alternative = Message.Parse(HeaderTests.ToStream(
                "Content-Type: multipart/alternative; boundary=b\r\n\r\n" +
                "--b\r\nContent-Type: text/plain\r\n\r\nplain\r\n> quoted\r\n" +
                "--b\r\nContent-Type: text/html\r\n\r\n<p>html</p>\r\n--b--\r\n"));

            // Level 2 puts ">>" before each line and before the ">" of a quoted line; only the
            // first alternative is used, and the html part is not.
            Assert.Equal(">>plain\r\n>>> quoted\r\n", TextConverter.ToText(alternative, 2));
            Assert.Equal(">Grüße, a long line that is continued\r\n>> quoted\r\n", TextConverter.ToText(Message.Parse(HeaderTests.ToStream(MessageTests.MixedMessage)), 1));
        }

        /// <summary>
        /// Single throws when no div or several divs have the id.
        /// </summary>
        private static string Div(XDocument page, string id)
        {
            return page.Descendants(Xhtml + "div").Single(div => (string)div.Attribute("id") == id).Value;
        }
    }
}
