using System;

namespace Mews.Mime {
	/// <summary>
	/// Represents a single email address. The address may either be a mailbox
	/// (contains a single email address) or a group (a list of email addresses).
	/// </summary>
	public sealed class Address : IEquatable<Address> {
		readonly string displayName;
		readonly string emailAddress;
		readonly bool isEmptyGroup;

		/// <summary>
		/// Creates an email address of the mailbox variety, i.e. an optional
		/// display name together with an email address.
		/// </summary>
		/// <exception cref="ArgumentException">
		/// If <paramref name="displayName"/> and <paramref name="emailAddress"/>
		/// are both <c>null</c> or empty.
		/// </exception>
		public Address(string displayName, string emailAddress) {
			// Either value alone may be null or empty, but not both.
			if (string.IsNullOrEmpty(displayName) && string.IsNullOrEmpty(emailAddress)) {
				throw new ArgumentException("displayName and emailAddress are both null or empty.");
			}

			this.displayName = displayName;
			this.emailAddress = emailAddress;
		}

		/// <summary>
		/// Creates an address that represents an empty group.
		/// </summary>
		/// <exception cref="ArgumentException">
		/// If <paramref name="groupName"/> is <c>null</c> or empty.
		/// </exception>
		public Address(string groupName) {
			if (string.IsNullOrEmpty(groupName)) {
				throw new ArgumentException("Must not be null or empty.", "groupName");
			}

			this.displayName = groupName;
			this.isEmptyGroup = true;
		}

		public string DisplayName {
			get { return displayName; }
		}

		public string EmailAddress {
			get { return emailAddress; }
		}

		public bool Equals(Address other) {
			return other != null
				&& this.displayName == other.displayName
				&& this.emailAddress == other.emailAddress
				&& this.isEmptyGroup == other.isEmptyGroup;
		}

		public sealed override bool Equals(object obj) {
			return Equals(obj as Address);
		}

		/// <summary>
		/// Combines the same three fields as Equals, so equal addresses always hash alike.
		/// </summary>
		public sealed override int GetHashCode() {
			return (displayName == null ? 0 : displayName.GetHashCode())
				^ (emailAddress == null ? 0 : emailAddress.GetHashCode())
				^ isEmptyGroup.GetHashCode();
		}

		/// <summary>
		/// Groups always have a display name; mailboxes fall back to the email address when the
		/// name is null or empty.
		/// </summary>
		public sealed override string ToString() {
			return string.IsNullOrEmpty(displayName) ? emailAddress : displayName;
		}

		/// <summary>
		/// Fills the two slots at offset and offset + 1. Only the pair ending at the array's last
		/// slot omits the ", " separator: with four slots, offset 0 gets it and offset 2 does not.
		/// </summary>
		internal void WriteTo(HeaderFieldBodyPart[] parts, int offset) {
			string nextAddress = offset == parts.Length - 2 ? string.Empty : ", ";

			if (isEmptyGroup) {
				parts[offset] = new HeaderFieldBodyPart(displayName, true);
				// An empty group is written as its name followed by ":;".
				parts[offset + 1] = new HeaderFieldBodyPart(":;" + nextAddress, false);
			} else {
				parts[offset] = new HeaderFieldBodyPart(displayName, true);
				// Without a display name, no leading space comes before "<"; with one, the result
				// is the name, a space, then the bracketed address.
				parts[offset + 1] = new HeaderFieldBodyPart((string.IsNullOrEmpty(displayName) ? "<" : " <") + emailAddress + ">" + nextAddress, false);
			}
		}
	}
}
