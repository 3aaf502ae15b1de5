using System;

namespace Mews.Mime {
    /// <summary>
    /// TMostDerived must be the concrete type itself, so the sealed Accept dispatches visitors on
    /// that type.
    /// </summary>
    public abstract class Body<TMostDerived> : Body, IVisitable<TMostDerived, Body> where TMostDerived : Body<TMostDerived> {
        public sealed override void Accept(IVisitor<Body> visitor) {
            VisitableHelper.Accept<TMostDerived, Body>(this, visitor);
        }

        internal Body(string subtype, FallbackReason fallbackReason)
            : base(subtype, fallbackReason) { }
            
        /// <summary>
        /// Derived types must name a subtype; only the internal constructor may pass a fallback
        /// reason.
        /// </summary>
        protected Body(string subtype) : this(subtype, null) {
            if (string.IsNullOrEmpty(subtype)) throw new ArgumentException("Cannot be null or empty.", "subtype");
        }
    }
}
