namespace Mews.Net.Nntp.Cache
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;

	/// <summary>The data connection has been lost unexpectedly, the application should call Host.Update to restore the connection.</summary><remarks>1.0.0.0</remarks>
	[SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification = "It seems to be overkill in this case.")]
	public class ConnectionLostException : IOException
	{
		/// <summary>Initializes a new instance of the ConnectionLostException class.</summary>
		public ConnectionLostException() : this(null, null) {}

		/// <summary>Initializes a new instance of the ConnectionLostException class.</summary>
		public ConnectionLostException(string message) : this(message, null) {}

		/// <summary>Initializes a new instance of the ConnectionLostException class.</summary>
		public ConnectionLostException(string message, Exception innerException) : base(message, innerException) {}
	}
}
