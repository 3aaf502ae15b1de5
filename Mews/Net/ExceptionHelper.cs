using System;
using System.Collections.Generic;

namespace Mews.Net
{
    /// <summary>
    /// Makes the exception for a response from the words of its first line.
    /// </summary>
    internal sealed class ExceptionHelper
    {
        private readonly IList<string> initialResponseLineWords;

        internal ExceptionHelper(IList<string> initialResponseLineWords)
        {
            this.initialResponseLineWords = initialResponseLineWords;
        }

        internal T CreateException<T>(Exception innerException) where T : Exception
        {
            var message = "Unexpected response: " + string.Join(" ", this.initialResponseLineWords ?? new string[0]);
            return (T)Activator.CreateInstance(typeof(T), message, innerException);
        }
    }

    /// <summary>
    /// The server answered with an error, or with a response that could not be read.
    /// </summary>
    public class UnexpectedResponseException : Exception
    {
        public UnexpectedResponseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Parses the words of a response line as T (long or string).
    /// </summary>
    internal static class Parser<T>
    {
        internal static T Parse(string value)
        {
            if (typeof(T) == typeof(long))
            {
                return (T)(object)long.Parse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
            }

            return (T)(object)value;
        }
    }
}
