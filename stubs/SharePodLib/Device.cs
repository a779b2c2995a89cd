// Stand-in for SharePodLib's device notices. While listening, it looks at the devices folder (the
// setting that IPod.GetAllConnectedIPods reads) four times a second, and raises IPodConnected for
// a device folder that appears there and IPodDisconnected for one that goes or is ejected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace SharePodLib
{
    public static class Device
    {
        public delegate void IPodConnectedHandler(IPod iPod);
        public delegate void IPodDisconnectedHandler(string driveLetter);

        public static event IPodConnectedHandler IPodConnected;
        public static event IPodDisconnectedHandler IPodDisconnected;

        private static readonly object gate = new object();
        private static Timer timer;
        private static List<string> known;

        public static void ListenForDeviceChanges(IntPtr hWnd)
        {
            lock (gate)
            {
                known = IPod.DeviceFolders();
                timer?.Dispose();
                timer = new Timer(Look, null, 250, 250);
            }
        }

        public static void StopListeningForDeviceChanges()
        {
            lock (gate)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        private static void Look(object state)
        {
            lock (gate)
            {
                if (timer == null)
                    return;
                List<string> now;
                try
                {
                    now = IPod.DeviceFolders();
                }
                catch (IOException)
                {
                    return;
                }
                foreach (string driveLetter in known.Except(now).ToList())
                {
                    known.Remove(driveLetter);
                    IPodDisconnected?.Invoke(driveLetter);
                }
                foreach (string driveLetter in now.Except(known).ToList())
                {
                    IPod iPod;
                    try
                    {
                        iPod = IPod.Load(driveLetter);
                    }
                    catch (Exception)
                    {
                        continue; // still being copied: looked at again next time
                    }
                    known.Add(driveLetter);
                    IPodConnected?.Invoke(iPod);
                }
            }
        }
    }
}
