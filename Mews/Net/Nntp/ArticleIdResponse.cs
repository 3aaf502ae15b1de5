/*
 * Base for NNTP responses that identify an article by number and message-id, both fixed at
 * construction. The self-referencing type parameter carries the concrete type up to Response.
 */
namespace Mews.Net.Nntp
{
    public abstract class ArticleIdResponse<TMostDerived> : Response<TMostDerived> where TMostDerived : ArticleIdResponse<TMostDerived>
    {
        readonly long number;
        readonly string messageId;

        public long Number
        {
            get
            {
                return number;
            }
        }

        public string MessageId
        {
            get
            {
                return messageId;
            }
        }

        internal ArticleIdResponse(long number, string messageId)
        {
            this.number = number;
            this.messageId = messageId;
        }
    }
}
