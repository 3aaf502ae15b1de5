using System;
using System.Collections.Generic;
using System.Linq;

namespace Mews.Net.Nntp
{
    internal static class CommandHelper
    {
        private static readonly string[] multilineResponseCodes = { "100", "101", "211", "215", "220", "221", "222", "224", "225", "230", "231" };

        /// <summary>
        /// By the response code, as RFC 3977 lists the multi-line responses. A 211 is multi-line
        /// only as the answer to LISTGROUP, which has more than the three numbers of GROUP.
        /// </summary>
        internal static bool IsMultilineResponse(IList<string> initialResponseLineWords)
        {
            return multilineResponseCodes.Contains(initialResponseLineWords.FirstOrDefault());
        }

        /// <summary>
        /// A 4xx or 5xx code is an error response.
        /// </summary>
        internal static void ThrowOnError(IList<string> initialResponseLineWords)
        {
            var code = initialResponseLineWords.FirstOrDefault() ?? string.Empty;
            if (code.StartsWith("4", StringComparison.Ordinal) || code.StartsWith("5", StringComparison.Ordinal))
            {
                throw new ExceptionHelper(initialResponseLineWords).CreateException<UnexpectedResponseException>(null);
            }
        }

        internal static void AssertContainsNoWhiteSpace(string paramName, string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(paramName);
            }

            if (value.Any(char.IsWhiteSpace))
            {
                throw new ArgumentException("Must not contain white space.", paramName);
            }
        }
    }
}
