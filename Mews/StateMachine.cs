namespace Mews
{
    using System;

    /// <summary>
    /// A machine whose State is the method that handles the next event.
    /// </summary>
    internal abstract class StateMachine<TEvent, TResult>
    {
        protected Func<TEvent, TResult> State { get; set; }

        protected TResult ProcessEvent(TEvent ev)
        {
            return this.State(ev);
        }
    }
}
