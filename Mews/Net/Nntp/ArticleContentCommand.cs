/*
 * Builds an NNTP article-content command line from the verb alone or followed by a message-id or
 * an article number, and validates that argument. Responses are built from a long and a string
 * parsed from the initial response line.
 */
using Mews.Text;

namespace Mews.Net.Nntp
{
    public abstract class ArticleContentCommand<TResponse> : SingleLineCommand<TResponse, long, string> where TResponse : IResponse
    {
        internal ArticleContentCommand(string command, string messageId, string[] successResponseCodes)
            : base(command + " " + messageId, successResponseCodes)
        {
            // The base has already built the command text by this point; a message-id with white
            // space would split into extra words on the line.
            CommandHelper.AssertContainsNoWhiteSpace("messageId", messageId);
        }

        internal ArticleContentCommand(string command, long number, string[] successResponseCodes)
            : base(command + " " + StringHelper.ToString(number), successResponseCodes)
        {
            // Only positive numbers pass, e.g. 0 throws while 1 gives "<command> 1".
            if (number <= 0)
                throw new System.ArgumentOutOfRangeException("number", "Positive number required.");
        }

        internal ArticleContentCommand(string command, string[] successResponseCodes)
            : base(command, successResponseCodes)
        {
        }
    }
}
