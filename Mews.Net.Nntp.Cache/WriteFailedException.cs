namespace Mews.Net.Nntp.Cache
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;

	/// <summary>A write operation failed.</summary><remarks>1.0.0.0</remarks>
	[SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification = "It seems to be overkill in this case.")]
	public class WriteFailedException : IOException
	{
		/// <summary>Initializes a new instance of the WriteFailedException class.</summary>
		public WriteFailedException() : this(null, null) {}

		/// <summary>Initializes a new instance of the WriteFailedException class.</summary>
		public WriteFailedException(string message) : this(message, null) {}

		/// <summary>Initializes a new instance of the WriteFailedException class.</summary>
		public WriteFailedException(string message, Exception innerException) : base(message, innerException) {}
	}
}
