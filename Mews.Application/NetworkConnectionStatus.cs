/*
 * Connection statuses as reported by the native connect call. The high bits group them: 0x10
 * connected, 0x20 disconnected or failed, 0x40 waiting to connect, and 0x80 waiting to disconnect.
 */
namespace Mews.Application
{
    internal enum NetworkConnectionStatus : uint
    {
        Unknown = 0,
        Connected = 0x10,
        Suspended = 0x11,
        Disconnected = 0x20,
        ConnectionFailed = 0x21,
        ConnectionCanceled = 0x22,
        ConnectionDisabled = 0x23,
        NoPathToDestination = 0x24,
        WaitingForPath = 0x25,
        WaitingForPhone = 0x26,
        PhoneOff = 0x27,
        ExclusiveConflict = 0x28,
        NoResources = 0x29,
        ConnectionLinkFailed = 0x2a,
        AuthenticationFailed = 0x2b,
        NoPathWithProperty = 0x2c,
        WaitingConnection = 0x40,
        WaitingForResource = 0x41,
        WaitingForNetwork = 0x42,
        WaitingDisconnection = 0x80,
        WaitingConnectionAbort = 0x81,
    }
}
