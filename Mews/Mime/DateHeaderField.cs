using System;
using System.Globalization;

namespace Mews.Mime {
	/// <summary>
	/// The Date field and the like, held in UTC.
	/// </summary>
	public sealed class DateHeaderField : HeaderField<DateHeaderField> {
		public DateHeaderField(string name)
			: base(name) { }

		public DateTime DateUtc { get; set; }

		internal override void WriteTo(System.IO.Stream stream) {
			// RFC 5322 form, always in UTC, for example "Tue, 01 Jul 2003 08:52:37 +0000".
			var text = DateUtc.ToString("ddd, dd MMM yyyy HH:mm:ss +0000", CultureInfo.InvariantCulture);
			HeaderFieldHelper.FoldHeaderField(Name, new[] { new HeaderFieldBodyPart(text, false) }, stream);
		}
	}
}
