/*
 * Holds one shared instance for each of three decodings that turn body bytes back into content
 * bytes: identity, quoted-printable and base64. No instance keeps state between calls, so the same
 * object serves every body.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Mews.Mime {
    /// <summary>
    /// Undoes a content transfer encoding.
    /// </summary>
    abstract class EncodingTransformation {
        internal static readonly EncodingTransformation Identity = new IdentityTransformation();
        internal static readonly EncodingTransformation QuotedPrintable = new QuotedPrintableTransformation();
        internal static readonly EncodingTransformation Base64 = new Base64Transformation();

        internal abstract byte[] Decode(byte[] content);

        sealed class IdentityTransformation : EncodingTransformation {
            internal override byte[] Decode(byte[] content) {
                return content;
            }
        }

        /// <summary>
        /// Decodes line by line: trailing white space is dropped, a line ending in "=" is a soft
        /// break, and "=XX" is the byte of that hexadecimal value.
        /// </summary>
        sealed class QuotedPrintableTransformation : EncodingTransformation {
            internal override byte[] Decode(byte[] content) {
                var output = new MemoryStream(content.Length);
                int lineStart = 0;
                while (lineStart < content.Length) {
                    int lineEnd = Array.IndexOf(content, (byte)'\n', lineStart);
                    bool hasLineBreak = lineEnd >= 0;
                    int next = hasLineBreak ? lineEnd + 1 : content.Length;
                    int end = hasLineBreak ? lineEnd : content.Length;
                    // CR, spaces and tabs at the line end are trimmed before the soft break check,
                    // so "ab= \r\n" still counts as a soft break.
                    while (end > lineStart && (content[end - 1] == '\r' || content[end - 1] == ' ' || content[end - 1] == '\t')) {
                        end--;
                    }

                    bool softBreak = end > lineStart && content[end - 1] == '=';
                    if (softBreak) {
                        end--;
                    }

                    for (int i = lineStart; i < end; i++) {
                        byte value;
                        // i + 2 < end requires both hex digits inside the line; an "=" without
                        // them, as in "=G1" or a lone "=", is copied as it is.
                        if (content[i] == '=' && i + 2 < end && byte.TryParse(Encoding.ASCII.GetString(content, i + 1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value)) {
                            output.WriteByte(value);
                            i += 2;
                        } else {
                            output.WriteByte(content[i]);
                        }
                    }

                    // Every hard break is written as CRLF, even where the input had LF alone, and
                    // a last line with no line feed gets no break. For example, "caf=C3=A9=\r\nx"
                    // gives c, a, f, 0xC3, 0xA9, x.
                    if (hasLineBreak && !softBreak) {
                        output.WriteByte((byte)'\r');
                        output.WriteByte((byte)'\n');
                    }

                    lineStart = next;
                }

                return output.ToArray();
            }
        }

        /// <summary>
        /// Characters outside the base64 alphabet, line breaks among them, are skipped; a last
        /// incomplete group is dropped.
        /// </summary>
        sealed class Base64Transformation : EncodingTransformation {
            internal override byte[] Decode(byte[] content) {
                var text = new StringBuilder(content.Length);
                foreach (var b in content) {
                    // The '=' padding is filtered out along with everything else and added back
                    // below.
                    if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || b == '+' || b == '/') {
                        text.Append((char)b);
                    }
                }

                // A single leftover char can't hold a whole byte, so it is dropped, while two or
                // three leftover chars are padded: 6 chars get "==", 7 get "=", and 5 are cut to
                // 4.
                text.Length -= text.Length % 4 == 1 ? 1 : 0;
                text.Append('=', (4 - text.Length % 4) % 4);
                return Convert.FromBase64String(text.ToString());
            }
        }
    }
}
