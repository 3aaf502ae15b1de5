namespace Mews.Net.Nntp.Cache
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	
	/// <summary>The cache is incompatible with this version</summary><remarks>1.0.0.0</remarks>
	[SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification = "It seems to be overkill in this case.")]
	public sealed class IncompatibleCacheException : Exception
	{
		/// <summary>Initializes a new instance of the IncompatibleCacheException class.</summary>
		public IncompatibleCacheException() : this(null, null) {}

		/// <summary>Initializes a new instance of the IncompatibleCacheException class.</summary>
		public IncompatibleCacheException(string message) : this(message, null) {}

		/// <summary>Initializes a new instance of the IncompatibleCacheException class.</summary>
		public IncompatibleCacheException(string message, Exception innerException) : base(message, innerException) {}
	}
}
