namespace Mews.Net.Nntp.Cache
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	
	/// <summary>Write operation failed, because there is insufficient disk space.</summary><remarks>1.0.0.0</remarks>
	[SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification = "It seems to be overkill in this case.")]
	public sealed class InsufficientDiskSpaceException : WriteFailedException
	{
		/// <summary>Initializes a new instance of the InsufficientDiskSpaceException class.</summary>
		public InsufficientDiskSpaceException() : this(null, null) {}

		/// <summary>Initializes a new instance of the InsufficientDiskSpaceException class.</summary>
		public InsufficientDiskSpaceException(string message) : this(message, null) {}

		/// <summary>Initializes a new instance of the InsufficientDiskSpaceException class.</summary>
		public InsufficientDiskSpaceException(string message, Exception innerException) : base(message, innerException) {}
	}
}
