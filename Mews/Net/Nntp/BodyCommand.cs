using System.IO;

namespace Mews.Net.Nntp
{
    /// <summary>
    /// BODY: the body of an article, by number, by message identifier, or the current article.
    /// </summary>
    public sealed class BodyCommand : ArticleContentCommand<BodyResponse>
    {
        private static readonly string[] successResponseCodes = { "222" };

        public BodyCommand()
            : base("BODY", successResponseCodes)
        {
        }

        public BodyCommand(long number)
            : base("BODY", number, successResponseCodes)
        {
        }

        public BodyCommand(string messageId)
            : base("BODY", messageId, successResponseCodes)
        {
        }

        protected override BodyResponse CreateResponse(long number, string messageId, Stream subsequentLines)
        {
            return new BodyResponse(number, messageId, subsequentLines);
        }
    }
}
