using System.Collections.Generic;
using System.Text;

namespace Mews.Net
{
    /// <summary>
    /// A response to a command; visitors typed for IResponse are called on the concrete type.
    /// </summary>
    public interface IResponse : IVisitable<IResponse>
    {
    }

    /// <summary>
    /// A client that sends queued commands and hands back their responses in order.
    /// </summary>
    public interface IClient<TClient> where TClient : IClient<TClient>
    {
        int PendingCommandsCount { get; }
        void EnqueueCommand(ICommand<TClient> command);
        IResponse GetResponse();
    }

    /// <summary>
    /// What a client needs of a command to send it and read its response.
    /// </summary>
    public interface ICommand<TClient> where TClient : IClient<TClient>
    {
        bool IsPipelinable { get; }
        void SendCommand(CreateCommandStreamCallback createCommandStreamCallback);
        IResponse ReceiveResponse(CreateResponseStreamCallback createResponseStreamCallback, CreateCommandStreamCallback createCommandStreamCallback);
        bool IsMultilineResponse(IList<string> initialResponseLineWords);
        void ThrowOnError(IList<string> initialResponseLineWords);
    }

    /// <summary>
    /// Gives the stream that one command is written to; isMultiline tells a command that sends
    /// lines of data after its first line.
    /// </summary>
    public delegate CommandStream CreateCommandStreamCallback(bool isMultiline);

    /// <summary>
    /// Gives the stream of the next response, its first line read and split into at most
    /// maxInitialLineWordCount words.
    /// </summary>
    public delegate ResponseStream CreateResponseStreamCallback(Encoding initialLineEncoding, int maxInitialLineWordCount, string[] successResponseCodes);
}
