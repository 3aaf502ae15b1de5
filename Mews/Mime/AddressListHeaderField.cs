using System.Collections.Generic;
using System.Linq;

namespace Mews.Mime {
	/// <summary>
	/// An address field (From, To, Cc and the like); Body holds its decoded text, so the field also
	/// serves where an unstructured field is asked for.
	/// </summary>
	public sealed class AddressListHeaderField : UnstructuredHeaderField {
		static readonly char[] Specials = ",;:()<>@[]\"\\".ToCharArray();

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

				// An ASCII name that holds a special is written as a quoted string; any other
				// name that is not ASCII becomes encoded words.
				var name = parts[i * 2].Text;
				if (name != null && name.All(c => c <= '~') && name.IndexOfAny(Specials) >= 0) {
					parts[i * 2] = new HeaderFieldBodyPart("\"" + name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"", false);
				}
			}

			HeaderFieldHelper.FoldHeaderField(Name, parts, stream);
		}
	}
}
