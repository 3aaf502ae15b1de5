using System;
using System.IO;

namespace Mews.Mime {
    /// <summary>
    /// Collects the bytes of a body; the line break before the first line is the one of the empty
    /// line that ends the header, and is not content.
    /// </summary>
    abstract class UnstructuredContentProcessor {
        readonly EncodingTransformation encodingTransformation;
        readonly MemoryStream content = new MemoryStream();
        bool isFirstLine = true;

        internal UnstructuredContentProcessor(EncodingTransformation encodingTransformation) {
            this.encodingTransformation = encodingTransformation;
        }

        public int ProcessFirstLine(ArraySegment<byte> segment) {
            int offset = segment.Offset;
            int count = segment.Count;
            if (isFirstLine && count >= 2 && segment.Array[offset] == '\r' && segment.Array[offset + 1] == '\n') {
                offset += 2;
                count -= 2;
            }

            isFirstLine = false;
            content.Write(segment.Array, offset, count);
            return segment.Offset + segment.Count;
        }

        /// <summary>
        /// The content bytes after the transfer decoding.
        /// </summary>
        protected byte[] GetContent() {
            return encodingTransformation.Decode(content.ToArray());
        }
    }
}
