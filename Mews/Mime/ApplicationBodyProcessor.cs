/*
 * Collects the lines of an application body through the unstructured content base class. When the
 * result is requested, it stores the gathered content in an ApplicationBody that was created at
 * construction, together with its disposition.
 */
namespace Mews.Mime {
    internal sealed class ApplicationBodyProcessor : UnstructuredContentProcessor, ILineProcessor<Body> {
        readonly ApplicationBody result;

        public Body GetResult() {
            result.SetContent(GetContent());

            return result;
        }

        /// <summary>
        /// This constructor is used when the body has a fallback reason rather than a known
        /// subtype. Both internal constructors go through the private one, so the disposition is
        /// set on every instance.
        /// </summary>
        internal ApplicationBodyProcessor(EncodingTransformation encodingTransformation, Disposition disposition, FallbackReason fallbackReason)
            : this(encodingTransformation, new ApplicationBody(fallbackReason), disposition) { }

        internal ApplicationBodyProcessor(EncodingTransformation encodingTransformation, string subtype, Disposition disposition)
            : this(encodingTransformation, new ApplicationBody(subtype), disposition) { }

        private ApplicationBodyProcessor(EncodingTransformation encodingTransformation, ApplicationBody body, Disposition disposition) : base(encodingTransformation) {
            result = body;
            result.Disposition = disposition;
        }
    }
}
