/*
 * Collects the bytes of an address field body into Address objects. Bytes build up in a text
 * buffer, and '<', '>', ':', ',' and ';' move that buffer into the display name, the address or
 * the group name. A separator, or the end of the body, turns the buffers into one Address. Every
 * byte, of any kind, also goes to a second decoder, whose result becomes the field's Body.
 */
using System.Collections.Generic;

namespace Mews.Mime {
	/// <summary>
	/// Parses a list of addresses such as "\"Doe, J.\" &lt;j@example.com&gt;, k@example.com (Kay)";
	/// the decoded text of the whole body becomes the field's Body. A comment names a mailbox that
	/// has no display name; "group:;" is an empty group.
	/// </summary>
	sealed class AddressListHeaderFieldBodyProcessor : HeaderFieldBodyProcessor {
		readonly AddressListHeaderField result;
		readonly EncodedWordDecoder bodyDecoder = new EncodedWordDecoder(75, 16);
		readonly List<byte> displayName = new List<byte>();
		readonly List<byte> emailAddress = new List<byte>();
		readonly List<byte> comment = new List<byte>();
		readonly List<byte> text = new List<byte>();
		bool inAngleBrackets;
		bool hadAngleBrackets;
		string groupName;
		int groupStart;

		internal AddressListHeaderFieldBodyProcessor(string fieldName) {
			result = new AddressListHeaderField(fieldName);
		}

		internal override void ProcessNormalBodyEvent(byte ev) {
			bodyDecoder.ProcessEvent(ev, false);
			switch (ev) {
				case (byte)'<':
					inAngleBrackets = true;
					hadAngleBrackets = true;
					displayName.AddRange(text);
					text.Clear();
					break;
				case (byte)'>':
					inAngleBrackets = false;
					emailAddress.AddRange(text);
					text.Clear();
					break;
				// Only the first colon outside angle brackets opens a group; a later colon, or one
				// inside angle brackets, stays part of the text.
				case (byte)':':
					if (!inAngleBrackets && groupName == null) {
						groupName = Decode(text);
						groupStart = result.Addresses.Count;
						text.Clear();
					} else {
						text.Add(ev);
					}

					break;
				// Inside angle brackets a comma or semicolon is address text; outside, it ends the
				// current address, and a semicolon also ends the group.
				case (byte)',':
				case (byte)';':
					if (inAngleBrackets) {
						text.Add(ev);
					} else {
						AddAddress(ev == ';');
					}

					break;
				default:
					text.Add(ev);
					break;
			}
		}

		internal override void ProcessQuotedBodyEvent(byte ev, bool isQuoteChar) {
			bodyDecoder.ProcessEvent(ev, false);
			if (!isQuoteChar) {
				text.Add(ev);
			}
		}

		internal override void ProcessCommentBodyEvent(byte ev) {
			bodyDecoder.ProcessEvent(ev, false);
			comment.Add(ev);
		}

		internal override HeaderField GetHeaderField() {
			AddAddress(false);
			// A group that is still open and got no address since its colon, as in "group:", is
			// kept as an address with only the group name.
			if (groupName != null && result.Addresses.Count == groupStart) {
				result.Addresses.Add(new Address(groupName));
			}

			result.Body = bodyDecoder.GetResult();
			return result;
		}

		void AddAddress(bool endsGroup) {
			if (!hadAngleBrackets) {
				emailAddress.AddRange(text);
			}

			var email = Decode(emailAddress);
			var name = hadAngleBrackets ? Decode(displayName) : Decode(comment).Trim('(', ')', ' ');
			if (email.Length > 0 || name.Length > 0) {
				result.Addresses.Add(new Address(name.Length == 0 ? null : name, email.Length == 0 ? null : email));
			} else if (endsGroup && groupName != null && result.Addresses.Count == groupStart) {
				result.Addresses.Add(new Address(groupName));
			}

			if (endsGroup) {
				groupName = null;
			}

			displayName.Clear();
			emailAddress.Clear();
			comment.Clear();
			text.Clear();
			hadAngleBrackets = false;
		}

		static string Decode(List<byte> bytes) {
			var decoder = new EncodedWordDecoder(75, 16);
			foreach (var b in bytes) {
				decoder.ProcessEvent(b, false);
			}

			return decoder.GetResult().Trim();
		}
	}
}
