/*
 * Base for header fields that holds a name, which construction rejects if it is null or empty, and
 * leaves visiting and writing to subclasses.
 */
using System;
using System.IO;

namespace Mews.Mime {
	/// <summary>
	/// A single header field.
	/// </summary>
	public abstract class HeaderField : IVisitable<HeaderField>, IHeaderField {
		readonly string name;

		public string Name {
			get { return name; }
		}

		internal HeaderField(string name) {
			if (string.IsNullOrEmpty(name)) {
				throw new ArgumentException("Cannot be null or empty.", "name");
			}

			this.name = name;
		}

		public abstract void Accept(IVisitor<HeaderField> visitor);
		internal abstract void WriteTo(Stream stream);

		/// <summary>
		/// Visitors typed on IHeaderField receive this field itself, whatever its subclass.
		/// </summary>
		void IVisitable<IHeaderField>.Accept(IVisitor<IHeaderField> visitor) {
			visitor.OnVisit(this);
		}
	}
}
