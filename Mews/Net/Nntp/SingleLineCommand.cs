/*
 * NNTP single-line commands whose initial response line supplies two typed values. The command
 * text is encoded as UTF-8, the response line is decoded as UTF-8, and multiline detection and
 * error handling go to CommandHelper.
 */
using System.Collections.Generic;
using System.Text;

namespace Mews.Net.Nntp
{
    public abstract class SingleLineCommand<TResponse, TP1, TP2> : Net.SingleLineCommandBase<Client, TResponse, TP1, TP2> where TResponse : IResponse
    {
        protected SingleLineCommand(string command, params string[] successResponseCodes)
            : base(Encoding.UTF8.GetBytes(command), Encoding.UTF8, successResponseCodes)
        {
        }

        protected override bool IsMultilineResponse(IList<string> initialResponseLineWords)
        {
            return CommandHelper.IsMultilineResponse(initialResponseLineWords);
        }

        protected override void ThrowOnError(IList<string> initialResponseLineWords)
        {
            CommandHelper.ThrowOnError(initialResponseLineWords);
        }
    }
}
