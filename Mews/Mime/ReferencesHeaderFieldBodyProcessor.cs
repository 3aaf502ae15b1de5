/*
 * Builds a References-style field from byte events. A "<" starts a fresh identifier and the
 * matching ">" adds it to the result. Unquoted white space and comments are dropped, and quoted
 * bytes count only inside an identifier.
 */
using System.Text;

namespace Mews.Mime {
	/// <summary>
	/// Collects the message identifiers, each between angle brackets, of References or
	/// In-Reply-To; anything between them is dropped.
	/// </summary>
	sealed class ReferencesHeaderFieldBodyProcessor : HeaderFieldBodyProcessor {
		readonly ReferencesHeaderField result;
		readonly StringBuilder current = new StringBuilder(64);
		bool inId;

		internal ReferencesHeaderFieldBodyProcessor(string fieldName) {
			result = new ReferencesHeaderField(fieldName);
		}

		internal override void ProcessNormalBodyEvent(byte ev) {
			switch (ev) {
				case (byte)'<':
					inId = true;
					// A "<" before the previous one closes restarts, so "<a <b>" gives only "<b>";
					// an identifier never closed is never added.
					current.Length = 0;
					current.Append('<');
					break;
				case (byte)'>':
					// A ">" outside an identifier is ignored.
					if (inId) {
						current.Append('>');
						result.References.Add(current.ToString());
						inId = false;
					}

					break;
				case (byte)' ':
				case (byte)'\t':
					break;
				default:
					if (inId) {
						// Each byte becomes one char, so bytes above 127 are not decoded as UTF-8.
						current.Append((char)ev);
					}

					break;
			}
		}

		internal override void ProcessQuotedBodyEvent(byte ev, bool isQuoteChar) {
			if (inId) {
				current.Append((char)ev);
			}
		}

		internal override void ProcessCommentBodyEvent(byte ev) {
		}

		internal override HeaderField GetHeaderField() {
			return result;
		}
	}
}
