/*
 * Holds a Connection Manager connection to a host for as long as the object lives. The constructor
 * maps an HTTP URL for the host to a network GUID and connects synchronously within the timeout. A
 * nonzero error throws an exception carrying the reported status. Dispose or the finalizer
 * releases the handle.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Mews.Application
{
    internal sealed class NetworkConnection : IDisposable
    {
        private IntPtr connection;

        public void Dispose()
        {
            PrivateDispose();
            GC.SuppressFinalize(this);
        }

        internal NetworkConnection(string hostName, uint timeoutMilliseconds)
        {
            Guid httpGuid;
            NativeMethods.ConnMgrMapURL("http://" + hostName, out httpGuid, 0);
            NetworkConnectionStatus connectionStatus;
            int error = NativeMethods.ConnMgrEstablishConnectionSync(
                new NativeMethods.CONNMGR_CONNECTIONINFO(NativeMethods.CONNMGR_FLAG_PROXY.NONE, httpGuid),
                out connection,
                timeoutMilliseconds,
                out connectionStatus);
            if (error != 0)
            {
                throw new NetworkConnectionFailedException(connectionStatus);
            }
        }

        ~NetworkConnection()
        {
            PrivateDispose();
        }

        /// <summary>
        /// Zeroing the handle after release makes repeated calls from Dispose and the finalizer do
        /// nothing.
        /// </summary>
        private void PrivateDispose()
        {
            if (connection != IntPtr.Zero)
            {
                NativeMethods.ConnMgrReleaseConnection(connection, 30);
                connection = IntPtr.Zero;
            }
        }
    }
}
