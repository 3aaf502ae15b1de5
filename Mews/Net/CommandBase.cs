/*
 * Base for protocol commands, typed by client and response. Execute runs a command synchronously
 * by enqueueing it on a client with no pending commands and taking the next response. The explicit
 * ICommand<TClient> members forward to internal and protected abstract members, which subclasses
 * implement; this keeps them off the class's public surface.
 */
using System;
using System.Collections.Generic;

namespace Mews.Net
{
    public abstract class CommandBase<TClient, TResponse> : ICommand<TClient> where TClient : IClient<TClient> where TResponse : IResponse
    {
        /// <summary>
        /// An empty queue guarantees the response read back belongs to this command; a response of
        /// another type would fail the cast to TResponse.
        /// </summary>
        public TResponse Execute(TClient client)
        {
            if (client.PendingCommandsCount != 0)
                throw new ArgumentException("A command cannot be executed immediately when the command/response queue is not empty", "client");
            client.EnqueueCommand(this);
            return (TResponse)client.GetResponse();
        }

        /// <summary>
        /// The internal constructor confines direct subclasses to this assembly.
        /// </summary>
        internal CommandBase()
        {
        }
        internal abstract bool IsPipelinable { get; }
        internal abstract TResponse ReceiveResponseCore(CreateResponseStreamCallback createResponseStreamCallback, CreateCommandStreamCallback createCommandStreamCallback);
        protected abstract void SendCommand(CreateCommandStreamCallback createCommandStreamCallback);
        protected abstract bool IsMultilineResponse(IList<string> initialResponseLineWords);
        protected abstract void ThrowOnError(IList<string> initialResponseLineWords);

        bool ICommand<TClient>.IsPipelinable
        {
            get
            {
                return IsPipelinable;
            }
        }

        void ICommand<TClient>.SendCommand(CreateCommandStreamCallback createCommandStreamCallback)
        {
            SendCommand(createCommandStreamCallback);
        }

        IResponse ICommand<TClient>.ReceiveResponse(CreateResponseStreamCallback createResponseStreamCallback, CreateCommandStreamCallback createCommandStreamCallback)
        {
            return ReceiveResponseCore(createResponseStreamCallback, createCommandStreamCallback);
        }

        bool ICommand<TClient>.IsMultilineResponse(IList<string> initialResponseLineWords)
        {
            return IsMultilineResponse(initialResponseLineWords);
        }

        void ICommand<TClient>.ThrowOnError(IList<string> initialResponseLineWords)
        {
            ThrowOnError(initialResponseLineWords);
        }
    }
}
