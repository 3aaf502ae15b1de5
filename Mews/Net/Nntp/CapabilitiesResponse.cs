/*
 * Reads the rest of the response as UTF-8 lines and keeps each one, in order, as a capability.
 * Disposing the reader also disposes the response stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Mews.Net.Nntp
{
    /// <summary>
    /// The capability lines, such as "VERSION 2" and "READER".
    /// </summary>
    public sealed class CapabilitiesResponse : Response<CapabilitiesResponse>
    {
        private readonly List<string> capabilities = new List<string>();

        internal CapabilitiesResponse(Stream responseStream)
        {
            using (var reader = new StreamReader(responseStream, Encoding.UTF8))
            {
                string line;
                // ReadLine strips the line break and gives null at the end of the stream, so an
                // empty response gives an empty list.
                while ((line = reader.ReadLine()) != null)
                {
                    this.capabilities.Add(line);
                }
            }
        }

        public IList<string> Capabilities
        {
            get { return this.capabilities; }
        }
    }
}
