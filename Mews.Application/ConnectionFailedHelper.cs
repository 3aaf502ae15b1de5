/*
 * Maps a network connection status to a localized failure message for the user. Eight failure
 * kinds have their own resource strings. Any other status, including the connected and waiting
 * values, falls back to a generic message that has the status inserted into it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Windows.Forms;

namespace Mews.Application
{
    internal static class ConnectionFailedHelper
    {
        internal static string GetStatusMessage(NetworkConnectionStatus status)
        {
            switch (status)
            {
                case NetworkConnectionStatus.NoPathToDestination:
                    return Properties.Resources.ConnectionFailedNoPathToDestination;
                case NetworkConnectionStatus.WaitingForPath:
                    return Properties.Resources.ConnectionFailedWaitingForPath;
                case NetworkConnectionStatus.WaitingForPhone:
                    return Properties.Resources.ConnectionFailedWaitingForPhone;
                case NetworkConnectionStatus.PhoneOff:
                    return Properties.Resources.ConnectionFailedPhoneOff;
                case NetworkConnectionStatus.ExclusiveConflict:
                    return Properties.Resources.ConnectionFailedExclusiveConflict;
                case NetworkConnectionStatus.NoResources:
                    return Properties.Resources.ConnectionFailedNoResources;
                case NetworkConnectionStatus.AuthenticationFailed:
                    return Properties.Resources.ConnectionFailedAuthenticationFailed;
                case NetworkConnectionStatus.WaitingForResource:
                    return Properties.Resources.ConnectionFailedWaitingForResource;
                // String.Format on an enum writes its name, so a status of 0x21 yields
                // "ConnectionFailed". A value with no name is written as its number.
                // InvariantCulture keeps the formatting independent of the user's locale.
                default:
                    return String.Format(
                        CultureInfo.InvariantCulture,
                        Properties.Resources.ConnectionFailedUnknownReason, 
                        status);
            }
        }
    }
}
