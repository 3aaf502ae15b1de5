/*
 * Shows a form modally, disposes it once it is closed, and returns the dialog result.
 */
using System.Windows.Forms;

namespace Mews.Application
{
    internal static class FormHelper
    {
        internal static DialogResult ShowDialog(Form form)
        {
            using (form)
            {
                return form.ShowDialog();
            }
        }
    }
}
