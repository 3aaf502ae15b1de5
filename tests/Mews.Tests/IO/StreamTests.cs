/*
 * Tests the stream wrappers. FixLineEndingsStream turns lone CR and LF into CRLF, both when read
 * from and when written to. ForwardingStream passes writes through but leaves its inner stream
 * open when disposed. Disposing FixLineEndingsStream disposes the stream it wraps.
 */
namespace Mews.Tests.IO
{
    using System;
    using System.IO;
    using System.Text;
    using Mews.IO;
    using Xunit;

    public sealed class StreamTests
    {
        [Theory]
        [InlineData("a\rb\nc", "a\r\nb\r\nc")]
        [InlineData("a\r\nb\r", "a\r\nb\r\n")]
        public void FixLineEndingsStreamMakesCrLfReadingAndWriting(string text, string expected)
        {
            // A buffer of two bytes makes the stream refill between a CR and what follows it.
            using (var reader = new StreamReader(new FixLineEndingsStream(new MemoryStream(Encoding.ASCII.GetBytes(text)), 2)))
            {
                Assert.Equal(expected, reader.ReadToEnd());
            }

            var written = new MemoryStream();
            // ForwardingStream keeps written open after this using block disposes the wrapping
            // stream, so the result can still be read.
            using (var stream = new FixLineEndingsStream(new ForwardingStream(written), 2))
            {
                var bytes = Encoding.ASCII.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }

            Assert.Equal(expected, Encoding.ASCII.GetString(written.ToArray()));
        }

        [Fact]
        public void ForwardingStreamPassesThroughAndLeavesTheInnerStreamOpen()
        {
            var inner = new MemoryStream();
            var forwarder = new ForwardingStream(inner);
            forwarder.Write(new byte[] { 1, 2, 3 }, 0, 3);
            // Disposing the forwarder leaves inner usable, while the forwarder itself refuses
            // further writes.
            forwarder.Dispose();

            Assert.Equal(3, inner.Length);
            inner.Position = 0;
            Assert.Equal(1, inner.ReadByte());
            Assert.Throws<ObjectDisposedException>(() => forwarder.Write(new byte[1], 0, 1));
            // The forwarder cannot be read and has no position: CanRead is false and Position
            // throws NotSupportedException.
            Assert.False(forwarder.CanRead);
            Assert.Throws<NotSupportedException>(() => forwarder.Position);
        }

        [Fact]
        public void BufferStreamDisposesTheStreamItWraps()
        {
            var inner = new MemoryStream();
            // Here disposing the wrapper also disposes inner, unlike ForwardingStream.
            new FixLineEndingsStream(inner).Dispose();

            Assert.Throws<ObjectDisposedException>(() => inner.WriteByte(0));
        }
    }
}
