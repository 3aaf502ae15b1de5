namespace Mews
{
    using System;

    /// <summary>
    /// Makes a <see cref="ScopeGuard{T}"/>.
    /// </summary>
    public static class ScopeGuard
    {
        public static ScopeGuard<T> Create<T>(T resource) where T : IDisposable
        {
            return new ScopeGuard<T>(resource);
        }
    }

    /// <summary>
    /// Disposes its resource when disposed, unless dismissed before: a resource made in a scope
    /// that may throw is released, and handed on once the scope succeeded.
    /// </summary>
    public sealed class ScopeGuard<T> : IDisposable where T : IDisposable
    {
        private readonly T resource;
        private bool isDismissed;

        internal ScopeGuard(T resource)
        {
            this.resource = resource;
        }

        public T Resource
        {
            get { return this.resource; }
        }

        public void Dismiss()
        {
            this.isDismissed = true;
        }

        public void Dispose()
        {
            if (!this.isDismissed && this.resource != null)
            {
                this.resource.Dispose();
            }
        }
    }
}
