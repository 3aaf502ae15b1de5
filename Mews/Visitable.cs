/*
 * Base that gives each visitable type an Accept method, which hands itself and the visitor to
 * VisitableHelper typed as TDerived.
 */
namespace Mews
{
    public abstract class Visitable<TDerived, TBase> : IVisitable<TDerived, TBase> where TDerived : Visitable<TDerived, TBase> where TBase : IVisitable<TBase>
    {
        public void Accept(IVisitor<TBase> visitor)
        {
            VisitableHelper.Accept<TDerived, TBase>(this, visitor);
        }

        protected Visitable()
        {
        }
    }
}
