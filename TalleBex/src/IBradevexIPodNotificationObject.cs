using System;
using System.Runtime.InteropServices;

namespace TalleBex
{
    public enum IBradevexIPDataNotification
    {
        IPOD_CONNECTED,
        IPOD_DISCONNECTED,
        IPOD_COPYING_FILE
    }

    /// <summary>
    /// Implemented by the host and handed in with SetNotificationObject; data is a drive letter,
    /// or "artist - title" for IPOD_COPYING_FILE.
    /// </summary>
    [Guid("18DBED47-BA50-4F89-9BBC-99EAECB9D6E0")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IBradevexIPodNotificationObject
    {
        void NotifyClient(IBradevexIPDataNotification notification, string data);
    }
}
