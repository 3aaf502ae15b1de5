namespace Mews
{
    using System;

    /// <summary>
    /// Dispatches a visitable to the visitor on its concrete type.
    /// </summary>
    public static class VisitableHelper
    {
        /// <summary>
        /// Calls the visitor's OnVisit for TDerived where it has one, else its OnVisit for TBase.
        /// </summary>
        public static void Accept<TDerived, TBase>(IVisitable<TDerived, TBase> visitable, IVisitor<TBase> visitor) where TBase : IVisitable<TBase>
        {
            if (visitor == null)
            {
                throw new ArgumentNullException("visitor");
            }

            var derivedVisitor = visitor as IVisitor<TDerived>;
            if (derivedVisitor != null)
            {
                derivedVisitor.OnVisit((TDerived)(object)visitable);
            }
            else
            {
                visitor.OnVisit((TBase)(object)visitable);
            }
        }
    }
}
