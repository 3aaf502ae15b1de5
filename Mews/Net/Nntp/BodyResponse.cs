/*
 * Response carrying an article's number, message-id and content stream, all handed to its base.
 */
using System.IO;
using Mews.Text;

namespace Mews.Net.Nntp
{
    public sealed class BodyResponse : ArticleContentResponse<BodyResponse>
    {
        internal BodyResponse(long number, string messageId, Stream article)
            : base(number, messageId, article)
        {
        }
    }
}
