using System;
using System.IO;

namespace Mews.Mime {
	/// <summary>
	/// Feeds a line processor the bytes of a stream.
	/// </summary>
	internal static class ParseHelper {
		internal static TResult Parse<TProcessor, TResult>(Stream stream, int bufferSize) where TProcessor : ILineProcessor<TResult>, new() {
			return Parse(new TProcessor(), stream, bufferSize);
		}

		/// <summary>
		/// Each segment holds at least one whole line, or a full buffer, or the rest of the stream.
		/// A header processor is fed only up to the empty line that ends the header; a seekable
		/// stream is then left at the body.
		/// </summary>
		internal static TResult Parse<TResult>(ILineProcessor<TResult> processor, Stream stream, int bufferSize) {
			if (stream == null) {
				throw new ArgumentNullException("stream");
			}

			var buffer = new byte[bufferSize];
			int start = 0;
			int end = 0;
			bool endOfStream = false;

			while (true) {
				while (!endOfStream && Array.IndexOf(buffer, (byte)'\r', Math.Min(start + 1, end), end - Math.Min(start + 1, end)) < 0 && end - start < buffer.Length) {
					if (start > 0) {
						Buffer.BlockCopy(buffer, start, buffer, 0, end - start);
						end -= start;
						start = 0;
					}

					int read = stream.Read(buffer, end, buffer.Length - end);
					endOfStream = read == 0;
					end += read;
				}

				if (start == end) {
					break;
				}

				int next = processor.ProcessFirstLine(new ArraySegment<byte>(buffer, start, end - start));
				bool emptyLine = next - start == 2 && end - start > 2 && buffer[start] == '\r';
				start = next;
				if (emptyLine && processor is HeaderProcessor) {
					// The empty line's own CRLF belongs to the header.
					start = Math.Min(start + 2, end);
					if (stream.CanSeek) {
						stream.Seek(start - end, SeekOrigin.Current);
					}

					break;
				}
			}

			return processor.GetResult();
		}
	}
}
