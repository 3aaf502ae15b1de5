/*
 * Sends a fixed, pre-encoded command and builds a typed response from the stream the client opens.
 * The constructor stores the command bytes, the success codes, and the encoding and word limit for
 * the initial response line. ReceiveResponse passes these to the client's callback and delegates
 * to CreateResponse.
 */
using System;
using System.Text;

namespace Mews.Net
{
    public abstract class SingleLineCommandBase<TClient, TResponse> : PipelinableCommandBase<TClient, TResponse> where TClient : IClient<TClient> where TResponse : IResponse
    {
        readonly byte[] command;
        readonly Encoding initialResponseLineEncoding;
        readonly int maxInitialResponseLineWordCount;
        readonly string[] successResponseCodes;

        internal SingleLineCommandBase(byte[] command, Encoding initialResponseLineEncoding, int maxInitialResponseLineWordCount, params string[] successResponseCodes)
        {
            this.command = command;
            this.initialResponseLineEncoding = initialResponseLineEncoding;
            this.maxInitialResponseLineWordCount = maxInitialResponseLineWordCount;
            this.successResponseCodes = successResponseCodes;
        }

        protected sealed override void SendCommand(CreateCommandStreamCallback createCommandStreamCallback)
        {
            // The stream is disposed as soon as the bytes are written, so the command is finished
            // when this method returns.
            using (CommandStream stream = createCommandStreamCallback(false))
                stream.Write(command, 0, command.Length);
        }

        protected abstract TResponse CreateResponse(ResponseStream responseStream);

        protected sealed override TResponse ReceiveResponse(CreateResponseStreamCallback createResponseStreamCallback)
        {
            ResponseStream responseStream = createResponseStreamCallback(this.initialResponseLineEncoding, this.maxInitialResponseLineWordCount, this.successResponseCodes);
            try
            {
                return CreateResponse(responseStream);
            }
            catch (Exception e)
            {
                // No response took over the stream, so it is disposed before the exception leaves.
                responseStream.Dispose();
                // Parsing-type failures become UnexpectedResponseException carrying the initial
                // line's words; any other exception propagates unchanged.
                if (e is ArgumentException || e is FormatException || e is OverflowException)
                    throw new ExceptionHelper(responseStream.InitialLineWords).CreateException<UnexpectedResponseException>(e);
                throw;
            }
        }
    }
}
