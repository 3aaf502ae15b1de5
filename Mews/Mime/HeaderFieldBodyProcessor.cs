namespace Mews.Mime {
	/// <summary>
	/// Receives the bytes of one field body, told apart as normal, quoted and comment bytes, and
	/// makes the field from them.
	/// </summary>
	abstract class HeaderFieldBodyProcessor {
		internal abstract void ProcessNormalBodyEvent(byte ev);
		internal abstract void ProcessQuotedBodyEvent(byte ev, bool isQuoteChar);
		internal abstract void ProcessCommentBodyEvent(byte ev);
		internal abstract HeaderField GetHeaderField();

		/// <summary>
		/// Picks the processor by field name, ignoring case.
		/// </summary>
		internal static HeaderFieldBodyProcessor GetProcessor(string fieldName) {
			switch (fieldName.ToLowerInvariant()) {
				case "content-type":
				case "content-transfer-encoding":
				case "content-disposition":
					return new ParameterizedHeaderFieldBodyProcessor(fieldName);
				case "date":
					return new DateHeaderFieldBodyProcessor(fieldName);
				case "references":
				case "in-reply-to":
					return new ReferencesHeaderFieldBodyProcessor(fieldName);
				case "from":
				case "sender":
				case "reply-to":
				case "to":
				case "cc":
				case "bcc":
				case "resent-from":
				case "resent-sender":
				case "resent-to":
				case "resent-cc":
				case "resent-bcc":
					return new AddressListHeaderFieldBodyProcessor(fieldName);
				default:
					return new DecodingUnstructuredHeaderFieldBodyProcessor(fieldName);
			}
		}
	}
}
