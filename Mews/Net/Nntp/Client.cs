/*
 * Runs commands over one connection. Commands wait in a queue whose first entries have been sent,
 * and EnqueueCommand sends any pipelinable run that follows them. GetResponse sends the first
 * command if it is unsent, removes it and reads its response, then sends more. All response
 * streams read one buffered input, so each new one disposes the one before.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Mews.Net.Nntp
{
    /// <summary>
    /// A connection to a news server. Queued commands are answered in order; pipelinable ones are
    /// sent ahead, before the responses of earlier ones are read.
    /// </summary>
    public sealed class Client : IClient<Client>, IDisposable
    {
        private readonly TcpClient connection;
        /// <summary>
        /// Commands are written straight to the network stream; responses are read through the
        /// buffered wrapper over the same stream.
        /// </summary>
        private readonly Stream output;
        private readonly Stream input;
        private readonly List<ICommand<Client>> pendingCommands = new List<ICommand<Client>>();
        /// <summary>
        /// The first sentCommandsCount queued commands have been sent; it stays between 0 and the
        /// queue length.
        /// </summary>
        private int sentCommandsCount;
        private ResponseStream currentResponseStream;

        public Client(string hostName)
            : this(hostName, 119)
        {
        }

        /// <summary>
        /// Connects and reads the greeting; a greeting other than 200 or 201 throws.
        /// </summary>
        public Client(string hostName, int port)
        {
            this.connection = new TcpClient(hostName, port);
            try
            {
                this.output = this.connection.GetStream();
                this.input = new BufferedStream(this.output);
                // The greeting is read and disposed at once; on any failure the catch closes the
                // socket before rethrowing.
                new ResponseStream(this.input, Encoding.UTF8, 2, new[] { "200", "201" }, CommandHelper.IsMultilineResponse, CommandHelper.ThrowOnError).Dispose();
            }
            catch
            {
                this.connection.Close();
                throw;
            }
        }

        public int PendingCommandsCount
        {
            get { return this.pendingCommands.Count; }
        }

        public void EnqueueCommand(ICommand<Client> command)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            this.pendingCommands.Add(command);
            this.SendPipelinableCommands();
        }

        /// <summary>
        /// Returns the response of the first queued command; the rest of the response before it is
        /// read first.
        /// </summary>
        public IResponse GetResponse()
        {
            if (this.pendingCommands.Count == 0)
            {
                throw new InvalidOperationException("No command is waiting for its response.");
            }

            var command = this.pendingCommands[0];
            // A command that is not pipelinable is sent only here, once nothing before it is
            // unanswered: with A pipelinable and B not, A is sent on enqueue, and B only when its
            // own response is asked for.
            if (this.sentCommandsCount == 0)
            {
                command.SendCommand(this.CreateCommandStream);
                this.sentCommandsCount++;
            }

            // The command leaves the queue before its response is read, so a failing response
            // still removes it.
            this.pendingCommands.RemoveAt(0);
            this.sentCommandsCount--;
            try
            {
                return command.ReceiveResponse(
                    (encoding, wordCount, successCodes) => this.CreateResponseStream(command, encoding, wordCount, successCodes),
                    this.CreateCommandStream);
            }
            finally
            {
                // In finally, so queued pipelinable commands are still sent after a failed
                // response.
                this.SendPipelinableCommands();
            }
        }

        public void Dispose()
        {
            this.connection.Close();
        }

        private void SendPipelinableCommands()
        {
            // Stops at the first command that is not pipelinable; pipelinable ones behind it wait
            // as well.
            while (this.sentCommandsCount < this.pendingCommands.Count && this.pendingCommands[this.sentCommandsCount].IsPipelinable)
            {
                this.pendingCommands[this.sentCommandsCount].SendCommand(this.CreateCommandStream);
                this.sentCommandsCount++;
            }
        }

        private CommandStream CreateCommandStream(bool isMultiline)
        {
            return new CommandStream(this.output, isMultiline);
        }

        private ResponseStream CreateResponseStream(ICommand<Client> command, Encoding encoding, int wordCount, string[] successCodes)
        {
            if (this.currentResponseStream != null)
            {
                // The previous response stream is disposed before the new one reads the shared
                // input.
                this.currentResponseStream.Dispose();
            }

            this.currentResponseStream = new ResponseStream(this.input, encoding, wordCount, successCodes, command.IsMultilineResponse, command.ThrowOnError);
            return this.currentResponseStream;
        }
    }
}
