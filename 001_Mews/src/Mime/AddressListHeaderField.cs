using System.Collections.Generic;

namespace Mews.Mime {
	/// <summary>
	/// An address field (From, To, Cc and the like); Body holds its decoded text, so the field also
	/// serves where an unstructured field is asked for.
	/// </summary>
	public sealed class AddressListHeaderField : UnstructuredHeaderField {
		readonly List<Address> addresses = new List<Address>();

		public AddressListHeaderField(string name)
			: base(name) { }

		public IList<Address> Addresses {
			get { return addresses; }
		}

		internal override void WriteTo(System.IO.Stream stream) {
			var parts = new HeaderFieldBodyPart[addresses.Count * 2];
			for (int i = 0; i < addresses.Count; i++) {
				addresses[i].WriteTo(parts, i * 2);
			}

			HeaderFieldHelper.FoldHeaderField(Name, parts, stream);
		}
	}
}
