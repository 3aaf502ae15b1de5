/*
 * Integration tests that drive Client and the NNTP commands against the live local server, one
 * connection per test. They cover capability listing, a body fetched by message-id, recovery after
 * error replies, argument checks and pipelined commands answered in order.
 */
namespace Mews.Tests.Net
{
    using System;
    using System.IO;
    using System.Text;
    using Mews.Net;
    using Mews.Net.Nntp;
    using Xunit;

    /// <summary>
    /// Against the INN that tests/inn/setup.sh starts on this machine, with test.group and its two
    /// articles.
    /// </summary>
    public sealed class ClientTests
    {
        /// <summary>
        /// Message-id of the article whose body has lines starting with one and two dots; it also
        /// serves as a known-good request after failures.
        /// </summary>
        private const string SecondArticle = "<mews-test-2@example.test>";

        [Fact]
        public void CapabilitiesListsReader()
        {
            using (var client = new Client("localhost"))
            {
                Assert.Contains("READER", new CapabilitiesCommand().Execute(client).Capabilities);
            }
        }

        [Fact]
        public void BodyByMessageIdGivesTheBodyWithDotStuffingUndone()
        {
            using (var client = new Client("localhost", 119))
            {
                var response = new BodyCommand(SecondArticle).Execute(client);

                Assert.Equal(SecondArticle, response.MessageId);
                Assert.Equal(0, response.Number);
                // On the wire each leading dot is doubled, so "...Two dots." must read back as
                // "..Two dots.", and the terminating dot line is not part of the content.
                Assert.Equal(
                    "First line.\r\n.A line that starts with a dot.\r\n..Two dots.\r\nLast line.\r\n",
                    new StreamReader(response.Content, Encoding.UTF8).ReadToEnd());
            }
        }

        [Fact]
        public void ErrorResponsesThrowAndTheClientGoesOn()
        {
            using (var client = new Client("localhost"))
            {
                Assert.Contains("430", Assert.Throws<UnexpectedResponseException>(() => new BodyCommand("<unknown@example.test>").Execute(client)).Message);
                // Article number 1 fails with 412 because no group has been selected on this
                // connection.
                Assert.Contains("412", Assert.Throws<UnexpectedResponseException>(() => new BodyCommand(1).Execute(client)).Message);
                Assert.Throws<ArgumentException>(() => new BodyCommand("<a b>"));
                Assert.Throws<ArgumentOutOfRangeException>(() => new BodyCommand(0));
                Assert.Equal(SecondArticle, new BodyCommand(SecondArticle).Execute(client).MessageId);
            }
        }

        [Fact]
        public void QueuedCommandsAreAnsweredInOrderEvenWhenAResponseIsLeftUnread()
        {
            using (var client = new Client("localhost"))
            {
                client.EnqueueCommand(new BodyCommand(SecondArticle));
                client.EnqueueCommand(new CapabilitiesCommand());
                client.EnqueueCommand(new BodyCommand("<mews-test-1@example.test>"));
                Assert.Equal(3, client.PendingCommandsCount);

                // This body is never read, so the next GetResponse must skip its remaining data
                // before it parses the capabilities reply.
                Assert.IsType<BodyResponse>(client.GetResponse());
                Assert.Contains("VERSION 2", ((CapabilitiesResponse)client.GetResponse()).Capabilities);
                var first = (BodyResponse)client.GetResponse();
                Assert.Equal("One line.\r\n", new StreamReader(first.Content).ReadToEnd());
                // Execute is expected to refuse to run while a queued command is still awaiting
                // its response.
                Assert.Throws<ArgumentException>(() => { client.EnqueueCommand(new CapabilitiesCommand()); new CapabilitiesCommand().Execute(client); });
            }
        }
    }
}
