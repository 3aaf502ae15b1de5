/*
 * Tests FlowedStream in both directions: writing wraps long lines with soft breaks at a given
 * width, and reading joins them back into the original text. Encode writes through a
 * ForwardingStream, so disposing the FlowedStream leaves open the MemoryStream that is read
 * afterwards. The sample text covers a long plain line, a long quoted line, a line starting with
 * "From", one starting with a space and a signature separator.
 */
namespace Mews.Tests.IO
{
    using System.IO;
    using System.Linq;
    using System.Text;
    using Mews.IO;
    using Xunit;

    public sealed class FlowedStreamTests
    {
        private const string Text =
            "Hello world, this is a rather long line that has to be wrapped somewhere.\r\n" +
            "> quoted text that is also quite long and has to be wrapped as well\r\n" +
            "From here\r\n" +
            " leading\r\n" +
            "-- \r\n" +
            "signature";

        [Fact]
        public void EditedTextRoundTripsAsTheArticleEditorDoesIt()
        {
            // EditArticleForm writes and reads back through FlowedStream(stream, false, true, 40).
            Assert.Equal(Text, Decode(Encode(Text, true, 40), true));
        }

        [Fact]
        public void EncodingWrapsStuffsAndKeepsQuotesAndSignature()
        {
            // With quotedOnly false and width 40, the text is wrapped at spaces, each soft break
            // ending in a space. Each piece of the quoted line keeps its ">". Lines starting with
            // a space or "From" get an extra leading space, and the "-- " signature line stays as
            // it is.
            var lines = Encode(Text, false, 40).Split(new[] { "\r\n" }, System.StringSplitOptions.None);

            Assert.Equal(
                new[]
                {
                    "Hello world, this is a rather long line ",
                    "that has to be wrapped somewhere.",
                    ">  quoted text that is also quite long ",
                    "> and has to be wrapped as well",
                    " From here",
                    "  leading",
                    "-- ",
                    "signature",
                },
                lines);
            // Each piece, counting its trailing space, is at most 40 characters.
            Assert.All(lines, line => Assert.True(line.Length <= 40));
            // Decoding the joined lines gives back the original text exactly.
            Assert.Equal(Text, Decode(string.Join("\r\n", lines), false));
        }

        [Fact]
        public void DecodingJoinsSoftBreaksOfTheSameQuoteDepthOnly()
        {
            // "a " joins with "b", but "> c " does not join with ">> d " because their quote
            // depths differ. ">> d " and ">> e" join as ">>d e", losing the stuffing space after
            // the quote marks.
            Assert.Equal("a b\r\n>c\r\n>>d e", Decode("a \r\nb\r\n> c \r\n>> d \r\n>> e", false));
        }

        private static string Encode(string text, bool quotedOnly, int width)
        {
            using (var content = new MemoryStream())
            {
                using (var forwarder = new ForwardingStream(content))
                using (var flowed = new FlowedStream(forwarder, false, quotedOnly, width))
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    flowed.Write(bytes, 0, bytes.Length);
                }

                // Read after the inner using block, so the FlowedStream has been disposed and
                // everything it wrote is in content.
                return Encoding.UTF8.GetString(content.ToArray());
            }
        }

        private static string Decode(string encoded, bool quotedOnly)
        {
            using (var flowed = new FlowedStream(new MemoryStream(Encoding.UTF8.GetBytes(encoded)), false, quotedOnly, 40))
            using (var reader = new StreamReader(flowed))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
