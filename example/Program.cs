using System;
using BncsStandIn;
using GarlaTix.BNCS;

namespace Example
{
    /// <summary>
    /// Hosts router 12 on the CSI, subscribes to three of its destinations as a client, routes
    /// source 5 to destination 3 and prints the revertive that comes back.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            BncsHost.Start(); // the BNCS stand-in; on Windows the real CSI answers instead

            using (var csi = new BNCSCsi("example"))
            {
                csi.Connect(false);
                BNCSHostedDriver router = csi.AddHostedDriver(HostedDriverType.Grd, 12, 16);
                router.ClientRequest += (s, e) => router.StoreValue(e.Index, (int)e.NewValue);

                var (registration, _) = csi.AddClientRegistration(12, 1, 4);
                registration.RevertiveReceived += (s, e) => Console.WriteLine("Revertive received: " + e.NetworkMessage);

                csi.RouterCrosspoint(12, 5, 3);
                csi.Disconnect();
            }
        }
    }
}
