/*
 * Formats a long with the invariant culture, whatever the thread's culture.
 */
namespace Mews.Text
{
    using System.Globalization;

    internal static class StringHelper
    {
        internal static string ToString(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
