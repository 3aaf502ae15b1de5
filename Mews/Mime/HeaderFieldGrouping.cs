using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Mews.Mime {
	/// <summary>
	/// The fields of one name in a <see cref="HeaderFieldCollection"/>, in the order they were added.
	/// </summary>
	sealed class HeaderFieldGrouping : IGrouping<string, HeaderField> {
		readonly string key;
		readonly List<HeaderField> fields = new List<HeaderField>();

		internal HeaderFieldGrouping(string key) {
			this.key = key;
		}

		public string Key {
			get { return key; }
		}

		internal int Count {
			get { return fields.Count; }
		}

		internal void Add(HeaderField field) {
			fields.Add(field);
		}

		internal bool Remove(HeaderField field) {
			return fields.Remove(field);
		}

		public IEnumerator<HeaderField> GetEnumerator() {
			return fields.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}
}
