namespace Mews.Tests.Application
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;

    /// <summary>
    /// Plays steps on the forms that the code under test shows modally: a timer takes the topmost
    /// open form and hands it to the next step. A step that opens a modal form clicks with Post, so
    /// that the timer goes on within the new form's loop.
    /// </summary>
    internal sealed class FormScript : IDisposable
    {
        private readonly Queue<Action<Form>> steps = new Queue<Action<Form>>();
        private readonly Timer timer = new Timer { Interval = 50 };
        private bool isStepping;

        internal FormScript(params Action<Form>[] steps)
        {
            foreach (var step in steps)
            {
                this.steps.Enqueue(step);
            }

            this.timer.Tick += this.OnTick;
            this.timer.Start();
        }

        internal Exception Failure { get; private set; }

        internal static MenuItem FindMenuItem(Form form, string text)
        {
            return Flatten(form.Menu.MenuItems.Cast<MenuItem>()).Single(item => item.Text == text);
        }

        internal static bool HasMenuItem(Form form, string text)
        {
            return Flatten(form.Menu.MenuItems.Cast<MenuItem>()).Any(item => item.Text == text);
        }

        internal static Action<Form> Click(string text)
        {
            return form => FindMenuItem(form, text).PerformClick();
        }

        internal static Action<Form> Post(string text)
        {
            return form => form.BeginInvoke(new Action(() => FindMenuItem(form, text).PerformClick()));
        }

        public void Dispose()
        {
            this.timer.Dispose();
            if (this.Failure != null)
            {
                throw new InvalidOperationException("A step failed.", this.Failure);
            }
        }

        private static IEnumerable<MenuItem> Flatten(IEnumerable<MenuItem> items)
        {
            return items.SelectMany(item => new[] { item }.Concat(Flatten(item.MenuItems.Cast<MenuItem>())));
        }

        private void OnTick(object sender, EventArgs e)
        {
            var forms = System.Windows.Forms.Application.OpenForms;
            if (this.isStepping || this.steps.Count == 0 || forms.Count == 0)
            {
                return;
            }

            this.isStepping = true;
            var step = this.steps.Dequeue();
            try
            {
                step(forms[forms.Count - 1]);
            }
            catch (Exception exception)
            {
                // A failed step closes every form, so that the code under test returns.
                this.Failure = this.Failure ?? exception;
                this.steps.Clear();
                foreach (var form in forms.Cast<Form>().Reverse().ToList())
                {
                    form.Close();
                }
            }
            finally
            {
                this.isStepping = false;
            }
        }
    }
}
