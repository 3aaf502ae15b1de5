/*
 * Feeds every byte of an unstructured header field body into one EncodedWordDecoder, whether it
 * arrives as normal, quoted or comment text. GetHeaderField then stores the decoder's result as
 * the body of the UnstructuredHeaderField made for the field name.
 */
namespace Mews.Mime {
	/// <summary>
	/// Decodes unstructured header field bodies.
	/// </summary>
	sealed class DecodingUnstructuredHeaderFieldBodyProcessor : HeaderFieldBodyProcessor {
		readonly UnstructuredHeaderField result;
		EncodedWordDecoder decoder = new EncodedWordDecoder(75, 16);

		internal DecodingUnstructuredHeaderFieldBodyProcessor(string fieldName) {
			result = new UnstructuredHeaderField(fieldName);
		}

		internal override sealed void ProcessNormalBodyEvent(byte ev) {
			decoder.ProcessEvent(ev, false);
		}

		/// <summary>
		/// The quote flag is ignored, so quote characters reach the decoder like any other byte.
		/// </summary>
		internal override sealed void ProcessQuotedBodyEvent(byte ev, bool isQuoteChar) {
			decoder.ProcessEvent(ev, false);
		}

		internal override sealed void ProcessCommentBodyEvent(byte ev) {
			decoder.ProcessEvent(ev, false);
		}

		internal override sealed HeaderField GetHeaderField() {
			result.Body = decoder.GetResult();
			return result;
		}
	}
}
