namespace Mews.Mime {
    /// <summary>
    /// Why a body was not parsed as its header said, with the value that was not known.
    /// </summary>
    public sealed class FallbackReason {
        readonly FallbackReasonKind kind;
        readonly string value;

        public FallbackReason(FallbackReasonKind kind, string value) {
            this.kind = kind;
            this.value = value;
        }

        public FallbackReasonKind Kind { get { return kind; } }
        public string Value { get { return value; } }
    }

    public enum FallbackReasonKind {
        UnrecognizedContentTransferEncoding,
        UnrecognizedMediaType,
        UnrecognizedTextSubtype,
        UnrecognizedTextCharset,
        UnrecognizedMessageSubtype,
        UnrecognizedMultipartSubtype,
        MissingMultipartBoundaryParameter
    }

    public enum DispositionKind {
        Inline,
        Attachment
    }
}
