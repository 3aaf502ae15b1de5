/*
 * Header field holding an editable list of reference strings. It is written as a single body, with
 * the entries joined by single spaces and handed to HeaderFieldHelper for folding.
 */
using System.Collections.Generic;

namespace Mews.Mime
{
    public sealed class ReferencesHeaderField : HeaderField<ReferencesHeaderField>
    {
        readonly List<string> references = new List<string>(10);

        public ReferencesHeaderField(string name)
            : base(name)
        {
        }

        public IList<string> References
        {
            get
            {
                return references;
            }
        }

        internal override sealed void WriteTo(System.IO.Stream stream)
        {
            HeaderFieldHelper.FoldHeaderField(Name, new[] { new HeaderFieldBodyPart(string.Join(" ", references.ToArray()), false) }, stream);
        }
    }
}
