namespace Mews.Mime {
	/// <summary>
	/// TMostDerived is the concrete field type, so the sealed Accept dispatches visitors on it.
	/// </summary>
	public abstract class HeaderField<TMostDerived> : HeaderField, IVisitable<TMostDerived, HeaderField> where TMostDerived : HeaderField<TMostDerived> {
		internal HeaderField(string name)
			: base(name) { }

		public sealed override void Accept(IVisitor<HeaderField> visitor) {
			VisitableHelper.Accept<TMostDerived, HeaderField>(this, visitor);
		}
	}
}
