/*
 * NNTP single-line commands whose response is built from the whole response stream, plus
 * CAPABILITIES as one such command. The caller sets the word limit passed on for the initial
 * response line. Multiline detection and error handling go to CommandHelper, as in the two-value
 * variant.
 */
using System.Collections.Generic;
using System.Text;

namespace Mews.Net.Nntp
{
    public abstract class SingleLineCommand<TResponse> : Net.SingleLineCommandBase<Client, TResponse> where TResponse : IResponse
    {
        protected SingleLineCommand(string command, int maxInitialResponseLineWordCount, params string[] successResponseCodes)
            : base(Encoding.UTF8.GetBytes(command), Encoding.UTF8, maxInitialResponseLineWordCount, successResponseCodes)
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

    public sealed class CapabilitiesCommand : SingleLineCommand<CapabilitiesResponse>
    {
        /// <summary>
        /// Only code 101 counts as success; one array is shared by every instance.
        /// </summary>
        static readonly string[] successResponseCodes = new[] { "101" };

        /// <summary>
        /// Sends "CAPABILITIES" with 2 as the word limit for the initial response line.
        /// </summary>
        public CapabilitiesCommand()
            : base("CAPABILITIES", 2, successResponseCodes)
        {
        }

        /// <summary>
        /// Passes the open response stream, not parsed words, to the response.
        /// </summary>
        protected override sealed CapabilitiesResponse CreateResponse(ResponseStream responseStream)
        {
            return new CapabilitiesResponse(responseStream);
        }
    }
}
