namespace Mews
{
    /// <summary>
    /// An object that a visitor typed for T can walk.
    /// </summary>
    public interface IVisitable<T> where T : IVisitable<T>
    {
        void Accept(IVisitor<T> visitor);
    }

    /// <summary>
    /// A visitable whose concrete type TDerived is handed to the visitor.
    /// </summary>
    public interface IVisitable<TDerived, TBase> : IVisitable<TBase> where TBase : IVisitable<TBase>
    {
    }

    /// <summary>
    /// Visits a T; a visitor that also is an IVisitor of a derived type is called with that type.
    /// </summary>
    public interface IVisitor<T>
    {
        void OnVisit(T visitable);
    }
}
