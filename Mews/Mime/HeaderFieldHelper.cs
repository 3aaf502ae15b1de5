using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Mews.Mime {
	/// <summary>
	/// A piece of a field body to write; one that may be encoded is written as RFC 2047 encoded
	/// words when it is not ASCII.
	/// </summary>
	sealed class HeaderFieldBodyPart {
		readonly string text;
		readonly bool mayBeEncoded;

		internal HeaderFieldBodyPart(string text, bool mayBeEncoded) {
			this.text = text;
			this.mayBeEncoded = mayBeEncoded;
		}

		internal string Text {
			get { return text; }
		}

		internal bool MayBeEncoded {
			get { return mayBeEncoded; }
		}
	}

	/// <summary>
	/// Writes header fields, folded at white space so that lines stay within 76 characters where
	/// they can, as RFC 2047 asks of a line that holds an encoded word.
	/// </summary>
	static class HeaderFieldHelper {
		const int MaxLineLength = 76;

		// "=?utf-8?B?" and "?=" around the base64 characters.
		const int EncodedWordOverhead = 12;

		internal static void FoldHeaderField(string name, HeaderFieldBodyPart[] parts, Stream stream) {
			var body = new StringBuilder();
			foreach (var part in parts) {
				if (part == null || string.IsNullOrEmpty(part.Text)) {
					continue;
				}

				// An encoded part that starts the body begins on the field name's line; any other is
				// sized to begin a folded line.
				body.Append(part.MayBeEncoded && part.Text.Any(c => c > '~') ? Encode(part.Text, body.Length == 0 ? name.Length + 2 : 1) : part.Text);
			}

			var output = new StringBuilder(name + ":");
			var lineLength = output.Length;
			var lineHasWord = false;
			foreach (var word in body.ToString().Split(' ')) {
				// Each word goes on the line after a space, or starts a new folded line; a word
				// longer than a line stays whole.
				if (lineLength + 1 + word.Length > MaxLineLength && lineHasWord) {
					output.Append("\r\n");
					lineLength = 0;
				}

				output.Append(' ').Append(word);
				lineLength += 1 + word.Length;
				lineHasWord = true;
			}

			output.Append("\r\n");
			var bytes = Encoding.UTF8.GetBytes(output.ToString());
			stream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// The encoded words are separated by spaces, which a reader drops between encoded words.
		/// The first word fits a line after column characters, each later one a folded line.
		/// </summary>
		static string Encode(string text, int column) {
			var words = new List<string>();
			int start = 0;
			while (start < text.Length) {
				// Each 3 bytes take 4 base64 characters; a word holds at least one character.
				int maxBytes = Math.Max((MaxLineLength - column - EncodedWordOverhead) / 4 * 3, 4);
				column = 1;
				int length = 0;
				while (start + length < text.Length) {
					int next = char.IsHighSurrogate(text[start + length]) && start + length + 1 < text.Length ? 2 : 1;
					if (Encoding.UTF8.GetByteCount(text.Substring(start, length + next)) > maxBytes) {
						break;
					}

					length += next;
				}

				words.Add("=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text.Substring(start, length))) + "?=");
				start += length;
			}

			return string.Join(" ", words.ToArray());
		}
	}
}
