/*
 * Marks commands as pipelinable and narrows response reading to the response-stream callback.
 * ReceiveResponseCore drops the command-stream callback, so subclasses only read while receiving.
 */
namespace Mews.Net
{
    public abstract class PipelinableCommandBase<TClient, TResponse> : CommandBase<TClient, TResponse> where TClient : IClient<TClient> where TResponse : IResponse
    {
        internal PipelinableCommandBase()
        {
        }

        protected abstract TResponse ReceiveResponse(CreateResponseStreamCallback createResponseStreamCallback);

        /// <summary>
        /// Sealed true, so no subclass can opt out of pipelining.
        /// </summary>
        internal override sealed bool IsPipelinable
        {
            get
            {
                return true;
            }
        }

        internal override sealed TResponse ReceiveResponseCore(CreateResponseStreamCallback createResponseStreamCallback, CreateCommandStreamCallback createCommandStreamCallback)
        {
            return ReceiveResponse(createResponseStreamCallback);
        }
    }
}
