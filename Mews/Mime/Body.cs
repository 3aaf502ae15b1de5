/*
 * Defines the abstract base for entity bodies, which holds the subtype, disposition and fallback
 * reason. A generic layer on top of it routes a Body visitor to the most derived body type.
 */
using System;

namespace Mews.Mime {
    /// <summary>
    /// A body of an entity; a visitor typed for Body is called on the concrete body type.
    /// </summary>
    public abstract class Body : IBody, IVisitable<Body> {
        readonly string subtype;
        readonly FallbackReason fallbackReason;

        internal Body(string subtype, FallbackReason fallbackReason) {
            this.subtype = subtype;
            this.fallbackReason = fallbackReason;
        }

        public string Subtype { get { return subtype; } }
        public Disposition Disposition { get; internal set; }
        public FallbackReason FallbackReason { get { return fallbackReason; } }

        public abstract void Accept(IVisitor<Body> visitor);

        /// <summary>
        /// Visitors typed for IBody receive the body as the IBody interface type, not as its
        /// concrete type.
        /// </summary>
        void IVisitable<IBody>.Accept(IVisitor<IBody> visitor) {
            visitor.OnVisit(this);
        }
    }

    /// <summary>
    /// TMostDerived is meant to be the deriving class itself, which lets Accept hand
    /// VisitableHelper the concrete type.
    /// </summary>
    public abstract class Body<TMostDerived> : Body, IVisitable<TMostDerived, Body> where TMostDerived : Body<TMostDerived> {
        public sealed override void Accept(IVisitor<Body> visitor) {
            VisitableHelper.Accept<TMostDerived, Body>(this, visitor);
        }

        internal Body(string subtype, FallbackReason fallbackReason)
            : base(subtype, fallbackReason) { }
            
        /// <summary>
        /// Subclasses outside the assembly must supply a non-empty subtype and get a null fallback
        /// reason. Only internal code can create fallback bodies.
        /// </summary>
        protected Body(string subtype) : this(subtype, null) {
            if (string.IsNullOrEmpty(subtype)) throw new ArgumentException("Cannot be null or empty.", "subtype");
        }
    }
}
