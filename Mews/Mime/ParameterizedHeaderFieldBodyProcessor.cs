/*
 * Builds a parameterized field from byte events. Unquoted bytes collect in a buffer until ";"
 * commits it, the first commit being the value and each later one a parameter. Quoted bytes are
 * kept without their quotes, comments dropped, and GetHeaderField commits whatever is left.
 */
using System.Collections.Generic;
using System.Text;

namespace Mews.Mime {
	/// <summary>
	/// Parses "value; name=value; name=\"quoted value\""; comments are dropped.
	/// </summary>
	sealed class ParameterizedHeaderFieldBodyProcessor : HeaderFieldBodyProcessor {
		readonly ParameterizedHeaderField result;
		readonly List<byte> current = new List<byte>();
		string parameterName;
		/// <summary>
		/// True until the first commit.
		/// </summary>
		bool inValue = true;

		internal ParameterizedHeaderFieldBodyProcessor(string fieldName) {
			result = new ParameterizedHeaderField(fieldName);
		}

		internal override void ProcessNormalBodyEvent(byte ev) {
			switch (ev) {
				case (byte)';':
					Commit();
					break;
				case (byte)'=':
					// Only the first "=" of a parameter splits name from value, so "a=b=c" gives
					// name "a" and value "b=c".
					if (!inValue && parameterName == null) {
						parameterName = GetCurrent();
						break;
					}

					current.Add(ev);
					break;
				// Unquoted white space is dropped; white space inside quotes reaches
				// ProcessQuotedBodyEvent and is kept.
				case (byte)' ':
				case (byte)'\t':
					break;
				default:
					current.Add(ev);
					break;
			}
		}

		internal override void ProcessQuotedBodyEvent(byte ev, bool isQuoteChar) {
			if (!isQuoteChar) {
				current.Add(ev);
			}
		}

		internal override void ProcessCommentBodyEvent(byte ev) {
		}

		internal override HeaderField GetHeaderField() {
			Commit();
			if (result.Value == null) {
				result.Value = string.Empty;
			}

			return result;
		}

		string GetCurrent() {
			var text = Encoding.UTF8.GetString(current.ToArray());
			current.Clear();
			return text;
		}

		void Commit() {
			if (inValue) {
				result.Value = GetCurrent();
				inValue = false;
			} else if (parameterName != null) {
				result.Parameters[parameterName] = GetCurrent();
			} else {
				current.Clear();
			}

			parameterName = null;
		}
	}
}
