using System;

namespace Mews.Mime {
	/// <summary>
	/// Takes a stream's bytes a line at a time; each segment starts with the line break that ended
	/// the line before.
	/// </summary>
	internal interface ILineProcessor<out T> {
		/// <summary>
		/// Processes the segment's first line and returns the index where the next one starts.
		/// </summary>
		int ProcessFirstLine(ArraySegment<byte> segment);

		T GetResult();
	}
}
