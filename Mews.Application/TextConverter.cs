using System;
using System.IO;
using System.Text;
using Mews.Mime;

namespace Mews.Application
{
    /// <summary>
    /// Gives the text of a message as plain lines, each quoted quoteDepth deep (">" a level), as the
    /// body of a follow-up. Attachments, pictures and enclosed messages are left out; of an alternative, the
    /// first part is taken, as on the page.
    /// </summary>
    internal sealed class TextConverter : MessageVisitor
    {
        private readonly StringBuilder text = new StringBuilder();
        private readonly string quote;

        private TextConverter(int quoteDepth)
        {
            this.quote = new string('>', quoteDepth);
        }

        internal static string ToText(Message message, int quoteDepth)
        {
            TextConverter converter = new TextConverter(quoteDepth);
            message.Accept(converter);
            return converter.text.ToString();
        }

        public sealed override void OnVisit(MultipartBody visitable)
        {
            if (visitable.Subtype == "alternative" && visitable.Parts.Count > 0)
            {
                this.OnVisit(visitable.Parts[0]);
            }
            else
            {
                base.OnVisit(visitable);
            }
        }

        public sealed override void OnVisit(TextBody visitable)
        {
            if (visitable.Disposition != null && visitable.Disposition.Kind == DispositionKind.Attachment)
            {
                return;
            }

            using (StringReader reader = new StringReader(visitable.Content ?? string.Empty))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Quote marks as a flowed text holds them: FlowedStream writes the space after.
                    this.text.Append(this.quote).Append(line).Append("\r\n");
                }
            }
        }
    }
}
