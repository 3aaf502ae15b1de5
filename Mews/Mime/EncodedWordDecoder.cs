using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Mews.Mime {
	/// <summary>
	/// Decodes the RFC 2047 encoded words (B and Q) of a field body; text outside them is kept as
	/// it is, read as UTF-8. White space between two encoded words is dropped. A word longer than
	/// the longest encoded word, or with a longer charset name, is left as it is.
	/// </summary>
	sealed class EncodedWordDecoder {
		static readonly Regex encodedWord = new Regex(@"=\?([^?\s]+)\?([BbQq])\?([^?\s]*)\?=", RegexOptions.CultureInvariant);
		readonly List<byte> bytes = new List<byte>();
		readonly List<bool> literal = new List<bool>();
		readonly int maxEncodedWordLength;
		readonly int maxCharsetLength;

		internal EncodedWordDecoder(int maxEncodedWordLength, int maxCharsetLength) {
			this.maxEncodedWordLength = maxEncodedWordLength;
			this.maxCharsetLength = maxCharsetLength;
		}

		/// <param name="ev">The next byte of the field body.</param>
		/// <param name="isLiteral"><c>true</c> if the byte can't be part of an encoded word.</param>
		internal void ProcessEvent(byte ev, bool isLiteral) {
			bytes.Add(ev);
			literal.Add(isLiteral);
		}

		internal string GetResult() {
			var text = Encoding.GetEncoding(28591).GetString(bytes.ToArray());
			var result = new StringBuilder(text.Length);
			int position = 0;
			bool lastWasEncodedWord = false;
			for (var match = encodedWord.Match(text); match.Success; match = match.NextMatch()) {
				if (match.Length > maxEncodedWordLength || match.Groups[1].Length > maxCharsetLength || literal.GetRange(match.Index, match.Length).Contains(true)) {
					continue;
				}

				var decoded = Decode(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value);
				if (decoded == null) {
					continue;
				}

				var between = text.Substring(position, match.Index - position);
				if (!(lastWasEncodedWord && between.Trim().Length == 0)) {
					result.Append(GetRaw(position, match.Index - position));
				}

				result.Append(decoded);
				position = match.Index + match.Length;
				lastWasEncodedWord = true;
			}

			result.Append(GetRaw(position, text.Length - position));
			return result.ToString();
		}

		string GetRaw(int index, int count) {
			return Encoding.UTF8.GetString(bytes.GetRange(index, count).ToArray());
		}

		/// <summary>
		/// Returns null where the charset is not known or the text is not well formed.
		/// </summary>
		static string Decode(string charset, string encoding, string encodedText) {
			// RFC 2231 adds a language after an asterisk.
			var encodingForCharset = EncodingHelper.GetEncoding(charset.Split('*')[0]);
			if (encodingForCharset == null) {
				return null;
			}

			byte[] decoded;
			if (encoding == "B" || encoding == "b") {
				try {
					decoded = Convert.FromBase64String(encodedText);
				} catch (FormatException) {
					return null;
				}
			} else {
				var qBytes = new List<byte>(encodedText.Length);
				for (int i = 0; i < encodedText.Length; i++) {
					byte value;
					if (encodedText[i] == '_') {
						qBytes.Add((byte)' ');
					} else if (encodedText[i] == '=' && i + 2 < encodedText.Length && byte.TryParse(encodedText.Substring(i + 1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value)) {
						qBytes.Add(value);
						i += 2;
					} else {
						qBytes.Add((byte)encodedText[i]);
					}
				}

				decoded = qBytes.ToArray();
			}

			return encodingForCharset.GetString(decoded);
		}
	}
}
