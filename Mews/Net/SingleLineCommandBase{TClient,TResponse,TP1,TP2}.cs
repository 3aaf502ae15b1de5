/*
 * Builds responses from the second and third words of the initial response line, parsed as TP1 and
 * TP2. The same stream supplies the lines that follow. The word limit is fixed at 4.
 */
using System.IO;

namespace Mews.Net
{
    public abstract class SingleLineCommandBase<TClient, TResponse, TP1, TP2> : SingleLineCommandBase<TClient, TResponse> where TClient : IClient<TClient> where TResponse : IResponse
    {
        internal SingleLineCommandBase(byte[] command, System.Text.Encoding initialResponseLineEncoding, params string[] successResponseCodes)
            : base(command, initialResponseLineEncoding, 4, successResponseCodes)
        {
        }

        protected abstract TResponse CreateResponse(TP1 p1, TP2 p2, Stream subsequentLines);

        protected sealed override TResponse CreateResponse(ResponseStream responseStream)
        {
            // Word 0 is the response code; a line "220 3000 <id> ..." gives p1 from "3000" and p2
            // from "<id>". A failed parse surfaces through the base's ReceiveResponse.
            return CreateResponse(Parser<TP1>.Parse(responseStream.InitialLineWords[1]), Parser<TP2>.Parse(responseStream.InitialLineWords[2]), responseStream);
        }
    }
}
