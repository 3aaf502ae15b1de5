using System.IO;

namespace Mews.Net.Nntp
{
    /// <summary>
    /// An article's number and message identifier, with its content as a stream that reads the
    /// rest of the response.
    /// </summary>
    public abstract class ArticleContentResponse<TMostDerived> : ArticleIdResponse<TMostDerived> where TMostDerived : ArticleContentResponse<TMostDerived>
    {
        private readonly Stream content;

        internal ArticleContentResponse(long number, string messageId, Stream content)
            : base(number, messageId)
        {
            this.content = content;
        }

        public Stream Content
        {
            get { return this.content; }
        }
    }
}
