/*
 * Tests how Client reacts to bad server replies, using a one-connection loopback server on a
 * background thread that writes a greeting and then one scripted reply per command line it reads.
 * Each bad reply must make the command throw and still leave the connection usable for the next,
 * well-formed reply.
 */
namespace Mews.Tests.Net
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Mews.Net;
    using Mews.Net.Nntp;
    using Xunit;

    /// <summary>
    /// Against a loopback server that greets and then answers every command line with the next of
    /// the given responses.
    /// </summary>
    public sealed class ResponseTests
    {
        /// <summary>
        /// The cases are a non-numeric article number, a status line with no message-id, a 223 code
        /// where 222 is expected, and an error code. The two 222 cases carry a data block that the
        /// client must get past.
        /// </summary>
        [Theory]
        [InlineData("222 x <id@x> body follows\r\nbody\r\n.\r\n")]
        [InlineData("222 1\r\n.\r\n")]
        [InlineData("223 1 <id@x>\r\n")]
        [InlineData("503 program fault\r\n")]
        public void MalformedUnexpectedAndErrorResponsesThrow(string response)
        {
            using (var server = new ScriptedServer(response, "222 2 <id@x> body\r\n..dot\r\n.\r\n"))
            using (var client = new Client("localhost", server.Port))
            {
                Assert.Throws<UnexpectedResponseException>(() => new BodyCommand(1).Execute(client));
                // The second reply's "..dot" line must come back unstuffed as ".dot".
                Assert.Equal(".dot\r\n", new StreamReader(new BodyCommand(2).Execute(client).Content).ReadToEnd());
            }
        }

        [Fact]
        public void AGreetingThatRefusesServiceThrows()
        {
            using (var server = new ScriptedServer("502 no service\r\n", null))
            {
                Assert.Throws<UnexpectedResponseException>(() => new Client("localhost", server.Port));
            }
        }

        private sealed class ScriptedServer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free port, which Port reads back after Start.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

            internal ScriptedServer(params string[] responses)
            {
                this.listener.Start();
                // responses[1] is always read, so at least two strings are needed; a null second
                // string makes the first one the greeting itself.
                var greetingGiven = responses[1] == null;
                new Thread(() =>
                {
                    try
                    {
                        using (var connection = this.listener.AcceptTcpClient())
                        using (var stream = connection.GetStream())
                        {
                            var reader = new StreamReader(stream, Encoding.ASCII);
                            var all = greetingGiven ? new[] { responses[0] } : new[] { "200 ready\r\n", responses[0], responses[1] };
                            for (int i = 0; i < all.Length; i++)
                            {
                                // Index 0, the greeting, is sent unprompted; every later reply
                                // waits for one command line, and a closed stream ends the script.
                                if (i > 0 && reader.ReadLine() == null)
                                {
                                    return;
                                }

                                var bytes = Encoding.ASCII.GetBytes(all[i]);
                                stream.Write(bytes, 0, bytes.Length);
                            }

                            // Waiting for one more line or end of stream keeps the socket open
                            // until the client stops using it.
                            reader.ReadLine();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            internal int Port
            {
                get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; }
            }

            public void Dispose()
            {
                // This also makes an accept still pending on the thread throw, and the thread
                // swallows that exception.
                this.listener.Stop();
            }
        }
    }
}
