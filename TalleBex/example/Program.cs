using System;

namespace TalleBex
{
    /// <summary>
    /// Does the host's part: creates the connector with the licence name and key given on the
    /// command line, prints what it reports of the devices, and prints each notice it sends until
    /// Enter is pressed.
    /// </summary>
    public class Program : IBradevexIPodNotificationObject
    {
        public void NotifyClient(IBradevexIPDataNotification notification, string data)
        {
            Console.WriteLine("{0}: {1}", notification, data);
        }

        public static void Main(string[] args)
        {
            IBradevexIpodConnector connector = new BradevexIpodConnector();
            connector.InitControl(args[0], args[1]);
            connector.SetNotificationObject(new Program());
            connector.SetOwnerWindowHandle();
            Console.WriteLine("LastError: {0}", connector.LastError);
            int count = connector.NumberOfConnectedDevices();
            Console.WriteLine("Connected devices: {0}", count);
            for (int i = 0; i < count; i++)
                Console.WriteLine("{0}: {1}", connector.DeviceName(i), connector.ExportDeviceInformation(i));
            Console.WriteLine("Listening for devices; press Enter to stop.");
            Console.ReadLine();
            connector.RemoveListeners();
        }
    }
}
