namespace Mews.Mime {
	/// <summary>
	/// A field whose body is plain text, encoded words decoded.
	/// </summary>
	public class UnstructuredHeaderField : HeaderField<UnstructuredHeaderField> {
		public UnstructuredHeaderField(string name)
			: base(name) { }

		public string Body { get; set; }

		internal override void WriteTo(System.IO.Stream stream) {
			HeaderFieldHelper.FoldHeaderField(Name, new[] { new HeaderFieldBodyPart(Body, true) }, stream);
		}
	}
}
