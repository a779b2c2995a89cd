// Stand-in for SharePodLib's device notices.
using System;

namespace SharePodLib
{
    public static class Device
    {
        public delegate void IPodConnectedHandler(IPod iPod);
        public delegate void IPodDisconnectedHandler(string driveLetter);

        public static event IPodConnectedHandler IPodConnected;
        public static event IPodDisconnectedHandler IPodDisconnected;

        public static void ListenForDeviceChanges(IntPtr hWnd)
        {
        }

        public static void StopListeningForDeviceChanges()
        {
        }
    }
}
