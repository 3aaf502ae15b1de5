namespace Mews.Net.Nntp.Cache
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;

	/// <summary>Unable to create connection to host, the application should call Host.Update to specify a new channel.</summary><remarks>1.0.0.0</remarks>
	[SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification = "It seems to be overkill in this case.")]
	public class HostUnreachableException : IOException
	{
		/// <summary>Initializes a new instance of the HostUnreachableException class.</summary>
		public HostUnreachableException() : this(null, null) {}

		/// <summary>Initializes a new instance of the HostUnreachableException class.</summary>
		public HostUnreachableException(string message) : this(message, null) {}

		/// <summary>Initializes a new instance of the HostUnreachableException class.</summary>
		public HostUnreachableException(string message, Exception innerException) : base(message, innerException) {}
	}
}
