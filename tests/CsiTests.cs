/*
 * Runs BNCSCsi against a BncsHost that answers every DLL call of the process. Each test checks
 * both the events the client raises and the messages the host recorded in Received. Host resets
 * the static BNCSCsi.Limits and starts a fresh host with workstation 42, which ends every command
 * text the client sends. Connect opens a client with Connect(false). Command checks read only
 * recorded entries with Text set, because the host fills Text only for the message codes it reads
 * text from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BncsStandIn;
using GarlaTix.BNCS;
using Xunit;

namespace GarlaTix.Tests
{
    /// <summary>
    /// A CSI client against the stand-in host, whose workstation number is 42.
    /// </summary>
    public class CsiTests
    {
        internal static BNCSCsi Connect(BncsHost host, string name = "client")
        {
            var csi = new BNCSCsi(name);
            csi.Connect(false);
            return csi;
        }

        /// <summary>
        /// Limits is static and shared by all tests, so it is reset here. Start makes this host the
        /// one answering the DLL calls, replacing any earlier host.
        /// </summary>
        internal static BncsHost Host()
        {
            BNCSCsi.Limits = new BNCSLimits();
            var host = BncsHost.Start();
            host.Workstation = 42;
            return host;
        }

        /// <summary>
        /// Returns the texts the host recorded after the first after entries, so earlier setup
        /// traffic is skipped.
        /// </summary>
        static IEnumerable<string> Sent(BncsHost host, int after) => host.Received.Skip(after).Where(r => r.Text != null).Select(r => r.Text);

        [Fact]
        public void Csi_ConnectsReportsClosingAndDisconnects()
        {
            var host = Host();
            using (var csi = new BNCSCsi("client"))
            {
                // Before Connect, CacheFlush throws BncsNotConnectedException.
                Assert.Throws<BncsNotConnectedException>(() => csi.CacheFlush());
                var states = new List<HostDriverConnectState>();
                int connected = 0, attempts = 0, closing = 0;
                csi.HostConnected += (s, e) => connected++;
                csi.HostConnectStatusChanged += (s, e) => states.Add(e.ConnectStatus);
                csi.ConnectAttempt += (s, e) => attempts = e.AttemptCount;
                csi.HostClosing += (s, e) => closing++;
                csi.Connect(true);
                // One connect gives one attempt and one HostConnected, with states going
                // Connecting then Connected, and takes workstation 42 from the host's reply.
                Assert.Equal((1, 1, 42u), (connected, attempts, csi.WorkstationID));
                Assert.Equal(new[] { HostDriverConnectState.Connecting, HostDriverConnectState.Connected }, states.ToArray());

                csi.RegisterAsClient();
                // Message 2175 sent to the client window makes it raise HostClosing, drop to
                // Disconnected and lose its client registration.
                host.Send(csi.LocalHandle, 2175, 0, 0);
                Assert.Equal((1, HostDriverConnectState.Disconnected, false), (closing, csi.NetworkStatus.ConnectState, csi.IsRegisteredAsClient));

                csi.Connect(false);
                csi.Disconnect();
                Assert.Equal(HostDriverConnectState.Disconnected, csi.NetworkStatus.ConnectState);
                // Disconnect must have sent message 16 to the client's own window. A second
                // Disconnect then throws.
                Assert.Contains(host.Received, r => r.Msg == 16 && r.Handle == csi.WindowHandle);
                Assert.Throws<BncsNotConnectedException>(() => csi.Disconnect());
            }
        }

        [Fact]
        public void GetLimits_TakesTheCsiLimits()
        {
            var host = Host();
            host.MaxDevices = 500;
            host.MaxDestinations = 64;
            BNCSCsi.GetLimits();
            // Only the limits the host was changed to differ from the defaults. MaxSources keeps
            // 4096, and IsDefault turns false.
            Assert.Equal((false, 500u, 64u, 4096u), (BNCSCsi.Limits.IsDefault, BNCSCsi.Limits.MaxDevices, BNCSCsi.Limits.MaxDestinations, BNCSCsi.Limits.MaxSources));
            // Restored because Limits is shared by every test in the process.
            BNCSCsi.Limits = new BNCSLimits();
        }

        [Fact]
        public void Logger_WritesOneLinePerEntry()
        {
            Host();
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            // Console.Out is process-wide, so it is put back in finally even if GetLimits throws.
            try { BNCSCsi.GetLimits(); }
            finally { Console.SetOut(console); }
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Contains(lines, l => l.Contains("Limits/CSI/System: MaxDevices: 999"));
            // Seven lines are expected, one of them naming the host's default MaxDevices, 999.
            Assert.Equal(7, lines.Length);
        }

        [Fact]
        public void Cache_SetQueryAndFlush()
        {
            var host = Host();
            using (var csi = Connect(host))
            {
                csi.CacheControl(CsiCache.On);
                // The host keeps the last cache value it was sent and returns it on query, so set
                // and query round-trip.
                Assert.Equal(CsiCache.On, csi.CacheQuery());
                csi.CacheControl(CsiCache.Off);
                Assert.Equal(CsiCache.Off, csi.CacheQuery());
                csi.CacheFlush();
                // Flush only has to reach the host, as message 2038.
                Assert.Contains(host.Received, r => r.Msg == 2038);
            }
        }

        [Fact]
        public void ClientRegistration_MergesNarrowsAndFiltersRevertives()
        {
            var host = Host();
            using (var csi = Connect(host))
            {
                var verbatim = new List<string>();
                csi.VerbatimMessageReceived += (s, e) => verbatim.Add(e.NetworkMessage);
                var (registration, added) = csi.AddClientRegistration(12, 1, 4);
                // The first registration for device 12 reports added as false and makes the client
                // registered.
                Assert.Equal((false, true), (added, csi.IsRegisteredAsClient));
                Assert.Equal((registration, true), csi.AddClientRegistration(12, 3, 8));
                csi.AddClientRegistration(12, 10, 10);
                // A second, overlapping range returns the same registration with added true.
                // Ranges merge: 1-4 plus 3-8 plus 10 gives 1-8,10-10.
                Assert.Equal("12 (1-8,10-10)", registration.ToString());

                var seen = new List<object>();
                registration.RevertiveReceived += (s, e) => seen.Add(e.Revertive);
                host.SendText(csi.LocalHandle, 2224, 0, "RR 12 3 7");
                host.SendText(csi.LocalHandle, 2224, 0, "RR 12 9 7");
                host.SendText(csi.LocalHandle, 2244, 0, "IR 12 10 'hi'");
                host.SendText(csi.LocalHandle, 2234, 0, "GR 12 1 1");
                // Only indices inside the registration reach RevertiveReceived, already converted.
                // RR 12 3 gives int 7, index 9 is outside and dropped, IR gives the unquoted
                // string, and GR 1 gives true. All four texts still reach VerbatimMessageReceived.
                Assert.Equal(new object[] { 7, "hi", true }, seen.ToArray());
                Assert.Equal(4, verbatim.Count);

                // Whole-device removal of 12 throws here. Ranged removal of 1-5 then leaves
                // 6-8,10-10, and removing 6-10 empties it, so the device entry goes.
                Assert.Throws<InvalidOperationException>(() => csi.RemoveClientRegistration(12));
                csi.RemoveClientRegistration(12, 1, 5);
                Assert.Equal("12 (6-8,10-10)", registration.ToString());
                csi.RemoveClientRegistration(12, 6, 10);
                Assert.False(csi.clientRegistrations.ContainsKey(12));

                csi.AddClientRegistration(13, 1, 2);
                csi.RemoveClientRegistration(13);
                Assert.False(csi.clientRegistrations.ContainsKey(13));
                // Device 13 is removed whole without error, and the host records message 2275 with
                // LParam 13, which drops that device's registrations.
                Assert.Contains(host.Received, r => r.Msg == 2275 && r.LParam == 13);
            }
        }

        /// <summary>
        /// Registers for indices 1 to 4, lets a hosted driver store one revertive, then removes the
        /// driver so that polls are answered from the host's store. Returns the revertives seen.
        /// </summary>
        static List<string> SubscribeAndStore(BNCSCsi csi, HostedDriverType type, uint device, Action<BNCSHostedDriver> store)
        {
            var revertives = new List<string>();
            csi.AddClientRegistration(device, 1, 4).Item1.RevertiveReceived += (s, e) => revertives.Add(e.NetworkMessage);
            // While the driver holds the device, storing a value gives the registered client one
            // revertive. The poll and the query later give one each.
            store(csi.AddHostedDriver(type, device, 16));
            // Once the id is freed, the host's Route no longer forwards polls to a driver. It
            // answers them from its store, because AddClientRegistration made this a client.
            csi.RemoveHostedDriver(device);
            return revertives;
        }

        [Fact]
        public void RouterCommands_ReachHostAndPollsAnswerFromStore()
        {
            var host = Host();
            using (var csi = Connect(host))
            {
                var revertives = SubscribeAndStore(csi, HostedDriverType.Grd, 12, d => d.StoreValue(3, 7));
                int before = host.Received.Count;
                csi.RouterCrosspoint(12, 5, 3);
                csi.RouterCrosspoint(12, 0, 4, "abc");
                csi.RouterPoll(12, 1, 4);
                csi.RouterQuery(12, 3, 3);
                csi.RouterLock(12, 1, 2, true);
                // Every text ends with workstation 42. A crosspoint without a tag carries ',---',
                // and one with a tag carries ',abc'. The lock flag goes out as 1 or 0.
                Assert.Equal(new[] { "RC 12 5 3 ',---' 42", "RC 12 0 4 ',abc' 42", "RP 12 1 4 42", "RQ 12 3 3 42", "RL 12 1 2 1 42" }, Sent(host, before));
                // Three equal revertives: the store, the poll over 1-4, where only index 3 holds a
                // value, and the query of 3. Crosspoint and lock add none.
                Assert.Equal(new[] { "RR 12 3 7", "RR 12 3 7", "RR 12 3 7" }, revertives);
            }
        }

        [Fact]
        public void InfoCommands_ReachHostAndPollsAnswerFromStore()
        {
            var host = Host();
            using (var csi = Connect(host))
            {
                var revertives = SubscribeAndStore(csi, HostedDriverType.Id, 40, d => d.StoreValue(3, "hi"));
                int before = host.Received.Count;
                csi.InfoWrite(40, 2, "hello");
                csi.InfoPoll(40, 1, 4);
                csi.InfoQuery(40, 3, 3);
                csi.InfoLock(40, 1, 2, false);
                // Info writes put the quoted text before the index: InfoWrite(40, 2, "hello")
                // becomes IW 40 'hello' 2 42.
                Assert.Equal(new[] { "IW 40 'hello' 2 42", "IP 40 1 4 42", "IQ 40 3 3 42", "IL 40 1 2 0 42" }, Sent(host, before));
                // Info values come back quoted in IR texts.
                Assert.Equal(new[] { "IR 40 3 'hi'", "IR 40 3 'hi'", "IR 40 3 'hi'" }, revertives);
            }
        }

        [Fact]
        public void GpiCommands_ReachHostAndPollsAnswerFromStore()
        {
            var host = Host();
            using (var csi = Connect(host))
            {
                var revertives = SubscribeAndStore(csi, HostedDriverType.Gpid, 9, d => d.StoreValue(3, true));
                int before = host.Received.Count;
                csi.GpiSet(9, 3, true);
                csi.GpiPoll(9, 1, 4);
                csi.GpiQuery(9, 3, 3);
                csi.GpiLock(9, 1, 2, true);
                // GpiSet(9, 3, true) is sent as GS 9 1 3 42, with the state before the index.
                Assert.Equal(new[] { "GS 9 1 3 42", "GP 9 1 4 42", "GQ 9 3 3 42", "GL 9 1 2 1 42" }, Sent(host, before));
                // The stored true comes back as 1 in GR texts.
                Assert.Equal(new[] { "GR 9 3 1", "GR 9 3 1", "GR 9 3 1" }, revertives);
            }
        }

        [Fact]
        public void RouterModify_ChangesNamesThatClientsReadBack()
        {
            var host = Host();
            // The device must be declared, because the host drops RM texts for unknown devices.
            host.Declare(12, DeviceKind.Router, 16);
            using (var csi = Connect(host))
            {
                var changes = new List<string>();
                csi.AddClientRegistration(12, 1, 4).Item1.DatabaseChanged += (s, e) => changes.Add($"{e.DriverNumber} {e.DatabaseNumber} {e.DatabaseIndex}");
                csi.RouterModify(12, 0, 3, "Cam 1", false);
                csi.RouterModify(12, 1, 4, "Out 4", true);
                // The host notifies every client registered for the device, whatever the index,
                // packing database << 16 | index. So database 1 index 4 arrives as 12 1 4.
                Assert.Equal(new[] { "12 0 3", "12 1 4" }, changes);
                // An index with no name reads back as empty.
                Assert.Equal(("Cam 1", "Out 4", ""), (csi.GetDBName(12, 0, 3), csi.GetDBName(12, 1, 4), csi.GetDBName(12, 0, 4)));
                // Names are kept per database, so Cam 1 is not found in database 1 and gives 0.
                Assert.Equal((3, 4, 0), (csi.GetDBIndex(12, 0, "Cam 1"), csi.GetDBIndex(12, 1, "Out 4"), csi.GetDBIndex(12, 1, "Cam 1")));
            }
        }

        [Fact]
        public void GetDeviceStatus_ParsesTheCsiAnswer()
        {
            var host = Host();
            host.Declare(12, DeviceKind.Router, 16).Names[1] = new Dictionary<uint, string> { [1] = "Out 1" };
            using (var csi = Connect(host))
            {
                CsiDeviceStatus status = csi.GetDeviceStatus(12);
                // The host reports Size for both databases and lists only the databases that hold
                // names, here 1. So only DatabaseDefined1 is true.
                Assert.Equal((12u, CsiIniFileVersion.Version2, CsiIniFileType.Grd, 16u, 16u, false, true),
                    (status.DeviceID, status.Version, status.Type, status.DatabaseSize0, status.DatabaseSize1, status.DatabaseDefined0, status.DatabaseDefined1));
                // The host answers 0 for an undeclared device, and the client turns that into
                // BncsCommunicationException.
                Assert.Throws<BncsCommunicationException>(() => csi.GetDeviceStatus(13));
            }
        }

        [Fact]
        public void PacketErrorsAndTxRxStatus_RaiseClientEvents()
        {
            var host = Host();
            using (var csi = Connect(host))
            {
                var errors = new List<string>();
                csi.ClientPacketSerialErrorDetected += (s, e) => errors.Add($"{e.DriverNumber}/{e.Workstation}");
                // Packet error registration needs client registration first.
                Assert.Throws<InvalidOperationException>(() => csi.RegisterForPacketErrors());
                csi.RegisterAsClient();
                csi.RegisterForPacketErrors();
                host.ReportPacketError(12, 3);
                csi.UnRegisterForPacketErrors();
                host.ReportPacketError(13, 3);
                // Only the report made while registered arrives, as device 12 from workstation 3.
                Assert.Equal(new[] { "12/3" }, errors);

                BncsClientTxRxNetMsgEventArgs status = null;
                csi.ClientTxRxMessageReceived += (s, e) => status = e;
                // wParam carries device 12, and lParam packs workstation 5 in the high word and 2
                // in the low word, which is read as TxRx.
                host.Send(csi.LocalHandle, 2163, 12, (5 << 16) | 2);
                Assert.Equal((12u, 5u, TxRxNetMsgStatus.TxRx), (status.DriverNumber, status.Workstation, status.DeviceStatus));
            }
        }

        [Fact]
        public void ClientCalls_RejectBadDevicesRangesAndIndices()
        {
            var host = Host();
            using (var csi = Connect(host))
            {
                // Polling before registering as a client throws.
                Assert.Throws<InvalidOperationException>(() => csi.RouterPoll(12, 1, 2));
                Assert.Throws<ArgumentOutOfRangeException>(() => csi.AddClientRegistration(0, 1, 2));
                Assert.Throws<ArgumentOutOfRangeException>(() => csi.AddClientRegistration(12, 5, 2));
                Assert.Throws<ArgumentOutOfRangeException>(() => csi.RemoveClientRegistration(12, 3, 1));
                Assert.Throws<ArgumentOutOfRangeException>(() => csi.RouterPoll(12, 1, 4097));
                Assert.Throws<ArgumentOutOfRangeException>(() => csi.RouterCrosspoint(12, 4097, 1));
                Assert.Throws<ArgumentOutOfRangeException>(() => csi.InfoWrite(1000, 1, "x"));
                Assert.Throws<ArgumentOutOfRangeException>(() => csi.GpiSet(9, 0, true));
                // Each case lies just outside a bound: device 0, a start after its end, index
                // 4097, device 1000, index 0, and database 10.
                Assert.Throws<ArgumentOutOfRangeException>(() => csi.GetDBName(12, 10, 1));
                // None of the rejected calls may reach the host as text.
                Assert.DoesNotContain(host.Received, r => r.Text != null);
            }
        }
    }
}
