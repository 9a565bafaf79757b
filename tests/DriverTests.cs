/*
 * Exercises the BNCS driver classes end to end against the host returned by CsiTests.Host, which
 * records every message it receives and can send a message to a handle and return the reply. Each
 * test connects CSI clients or standalone drivers and drives traffic from a client: crosspoints,
 * info writes, GPI sets, polls and database changes. It then checks both the events the drivers
 * raise and the text or message codes the host recorded. Subscribe gathers a device's network
 * revertives in arrival order, and SlotHandler records what a driver hands it. Checks on
 * host.Received usually skip a saved count, so only the step under test is compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BncsStandIn;
using GarlaTix.BNCS;
using Xunit;

namespace GarlaTix.Tests
{
    /// <summary>
    /// Drivers hosted by the CSI, info drivers, the info driver set and router drivers, against the
    /// stand-in host.
    /// </summary>
    public class DriverTests
    {
        /// <summary>
        /// Records the last write and database number, and on each write raises
        /// InfoRevertiveRequested with the message upper-cased before returning Success, so a test
        /// can tell the handler's revertive ("take" comes back as 'TAKE') from the client's raw
        /// write.
        /// </summary>
        class SlotHandler : IHandleInfoSlot
        {
            public event EventHandler<InfoRevertiveRequestedEventArgs> InfoRevertiveRequested;
            /// <summary>
            /// The driver routes writes for this slot here; it rejects a second handler on the same
            /// slot and a slot beyond its size (17 on a 16-slot driver).
            /// </summary>
            public uint Slot { get; set; }
            public string Written;
            public uint Database;

            public HandleInfoWriteResult HandleInfoWrite(string slotMessage)
            {
                Written = slotMessage;
                InfoRevertiveRequested?.Invoke(this, new InfoRevertiveRequestedEventArgs { Slot = Slot, SlotMessage = slotMessage.ToUpperInvariant() });
                return HandleInfoWriteResult.Success;
            }

            public HandleInfoDatabaseResult HandleInfoDatabase(uint database, string databaseMessage)
            {
                Database = database;
                return HandleInfoDatabaseResult.Success;
            }
        }

        /// <summary>
        /// Registers the client for the device and appends each revertive's NetworkMessage as it
        /// arrives; the list is returned empty and fills as the test sends traffic.
        /// </summary>
        static List<string> Subscribe(BNCSCsi client, uint device)
        {
            var revertives = new List<string>();
            client.AddClientRegistration(device, 1, 8).Item1.RevertiveReceived += (s, e) => revertives.Add(e.NetworkMessage);
            return revertives;
        }

        /// <summary>
        /// One connection hosts a router, an info and a GPI driver while a second acts as client,
        /// checking request routing, stored values answering polls, the text of each outgoing
        /// revertive and unregistration.
        /// </summary>
        [Fact]
        public void HostedDrivers_TakeClientRequestsStoreValuesAndAnswerPolls()
        {
            var host = CsiTests.Host();
            using (var drivers = CsiTests.Connect(host, "drivers"))
            using (var client = CsiTests.Connect(host))
            {
                BNCSHostedDriver router = drivers.AddHostedDriver(HostedDriverType.Grd, 12, 16);
                BNCSHostedDriver info = drivers.AddHostedDriver(HostedDriverType.Id, 40, 16);
                BNCSHostedDriver gpi = drivers.AddHostedDriver(HostedDriverType.Gpid, 9, 16);
                Assert.True(router.Registered && info.Registered && gpi.Registered);
                // Registration is per driver number, so the client cannot take 12 while the
                // drivers connection holds it.
                Assert.False(client.AddHostedDriver(HostedDriverType.Grd, 12, 16).Registered);

                var requests = new List<string>();
                // Casting the sender shows the event is raised by the driver itself; each entry
                // reads "driver index value workstation", and the assertions expect workstation 42
                // on every request.
                EventHandler<BNCSHostedDriverClientRequestEventArgs> record = (s, e) => requests.Add($"{((BNCSHostedDriver)s).DriverNumber} {e.Index} {e.NewValue} {e.OriginatingWS}");
                router.ClientRequest += record;
                info.ClientRequest += record;
                gpi.ClientRequest += record;
                // Added after the recorder, so the request is logged before the source is stored;
                // without this store, polls of index 3 would answer 0.
                router.ClientRequest += (s, e) => router.StoreValue(e.Index, (int)e.NewValue);
                var revertives = Subscribe(client, 12);
                // Source 5 to destination 3 arrives as index 3 with value 5, giving "12 3 5 42".
                client.RouterCrosspoint(12, 5, 3);
                client.InfoWrite(40, 2, "on air");
                client.GpiSet(9, 4, true);
                Assert.Equal(new[] { "12 3 5 42", "40 2 on air 42", "9 4 True 42" }, requests.ToArray());

                client.RouterPoll(12, 2, 3);
                client.RouterQuery(12, 3, 3);
                // The first entry follows the crosspoint; polling 2 to 3 answers each index from
                // stored values (0 for never-stored index 2), and the query repeats index 3.
                Assert.Equal(new[] { "RR 12 3 5", "RR 12 2 0", "RR 12 3 5", "RR 12 3 5" }, revertives.ToArray());

                // Only messages after this count are compared, so earlier registration traffic is
                // ignored.
                int before = host.Received.Count;
                drivers.sendRouterRevertive(12, 6, 1);
                drivers.sendInfoRevertive(40, "x", 2);
                drivers.sendGpidRevertive(9, false, 3);
                drivers.sendDriverRevertive(HostedDriverType.Gpid, 9, "1", 4);
                // Outgoing info revertives pad driver and index to three digits and quote the
                // text; GPI false goes out as 0, and the string "1" sent through
                // sendDriverRevertive as 1.
                Assert.Equal(new[] { "RR 12 1 6", "IR 040 002 'x'", "GR 9 3 0", "GR 9 4 1" }, host.Received.Skip(before).Select(r => r.Text).ToArray());

                drivers.RemoveHostedDriver(12);
                drivers.UnregisterAllHostedDrivers();
                Assert.False(info.Registered || gpi.Registered);
                // Each unregistration is recorded as message 2185 from the drivers window with the
                // driver number as LParam, in the order 12, 40, 9.
                Assert.Equal(new[] { 12, 40, 9 }, host.Received.Where(r => r.Msg == 2185 && r.Handle == drivers.WindowHandle).Select(r => r.LParam).ToArray());
                // The client's failed registration of 12 still left an entry, which must be
                // removed before the client can register 12 now that it is free.
                Assert.True(client.hostedDrivers.ContainsKey(12));
                client.RemoveHostedDriver(12);
                Assert.True(client.AddHostedDriver(HostedDriverType.Grd, 12, 16).Registered);
            }
        }

        /// <summary>
        /// The hosted router and a standalone info driver must give the same replies to the host's
        /// coded requests: 0 then 1 while healthy, and 1, 0, 0 once comms fail.
        /// </summary>
        [Fact]
        public void Redundancy_AnsweredByHostedAndInfoDrivers()
        {
            var host = CsiTests.Host();
            host.Declare(40, DeviceKind.Info, 16);
            using (var csi = CsiTests.Connect(host))
            using (var id = new BNCSInfoDriver("id", 40, 16))
            {
                BNCSHostedDriver hosted = csi.AddHostedDriver(HostedDriverType.Grd, 12, 16);
                var modes = new List<HostDriverIFMode>();
                hosted.IfModeChange += (s, e) => modes.Add(e.IfMode);
                // Sends the code to the CSI handle with driver number 12 as LParam and returns the
                // driver's reply.
                int AskHosted(int code) => host.Send(csi.LocalHandle, code, 0, 12);
                Assert.Equal((0, 1), (AskHosted(2179), AskHosted(2181)));
                hosted.CommsFailed = true;
                Assert.Equal((1, 0, 0), (AskHosted(2179), AskHosted(2181), AskHosted(2180)));
                // With comms failed, this code drops the driver to RxOnly and raises IfModeChange.
                AskHosted(2190);
                Assert.Equal(HostDriverIFMode.RxOnly, hosted.IfMode);
                hosted.CommsFailed = false;
                // Once comms recover, this code answers 1 and restores TxRx, so IfModeChange fires
                // exactly twice.
                Assert.Equal(1, AskHosted(2180));
                Assert.Equal(HostDriverIFMode.TxRx, hosted.IfMode);
                Assert.Equal(new[] { HostDriverIFMode.RxOnly, HostDriverIFMode.TxRx }, modes.ToArray());

                id.Connect(false);
                int Ask(int code) => host.Send(id.LocalHandle, code, 0, 40);
                Assert.Equal((0, 1), (Ask(2179), Ask(2181)));
                id.CommsFail = true;
                Assert.Equal((1, 0, 0), (Ask(2179), Ask(2181), Ask(2180)));
                Assert.Equal(1, Ask(2190));
                Assert.Equal(HostDriverIFMode.RxOnly, id.GetIfMode());
                // Here the failure flag stays set; marking the driver a redundancy slave is enough
                // for this code to answer 1 and restore TxRx.
                id.IsRedundancySlave = true;
                Assert.Equal(1, Ask(2180));
                Assert.Equal(HostDriverIFMode.TxRx, id.GetIfMode());
            }
        }

        /// <summary>
        /// A primary and a mirror share driver 40 while a third driver on 41 serves as redundancy
        /// slave.
        /// </summary>
        [Fact]
        public void InfoDriver_SendsPollsAndSharesRevertives()
        {
            var host = CsiTests.Host();
            host.Declare(40, DeviceKind.Info, 16);
            host.Declare(41, DeviceKind.Info, 16);
            using (var client = CsiTests.Connect(host))
            using (var id = new BNCSInfoDriver("id", 40, 16))
            using (var mirror = new BNCSInfoDriver("mirror", 40, 16))
            using (var slave = new BNCSInfoDriver("slave", 41, 16))
            {
                int connected = 0;
                id.HostConnected += (s, e) => connected++;
                id.Connect(false);
                mirror.Connect(false);
                slave.Connect(false);
                // HostConnected fires once on connect and the driver starts in TxRx.
                Assert.Equal((1, HostDriverIFMode.TxRx), (connected, id.GetIfMode()));

                var revertives = Subscribe(client, 40);
                id.SendRevertive(1, "one");
                id.SendRevertiveIfChanged(1, "one");
                id.SendRevertiveIfChanged(2, "two");
                id.SendRevertive(3, "local", false);
                // SendRevertiveIfChanged skips slot 1 because "one" is already stored and sends
                // slot 2; passing false stores "local" in slot 3 without sending it.
                Assert.Equal(new[] { "IR 40 1 'one'", "IR 40 2 'two'" }, revertives.ToArray());
                // The mirror on the same driver number takes the revertives into its own slots.
                Assert.Equal(("one", "two"), (mirror.GetSlot(1), mirror.GetSlot(2)));
                id.StoreRevertive(1, "stale");
                Assert.True(id.Poll(1, 2) && id.Poll(1));
                // The stale local value in slot 1 does not survive the polls; slots 1 to 3 hold
                // values, so the first free slot from 1 is 4.
                Assert.Equal(("one", 4u), (id.GetSlot(1), id.FindNextFreeSlot(1, 16)));

                id.ChangeIfMode(HostDriverIFMode.RxOnly);
                Assert.Equal(HostDriverIFMode.RxOnly, id.GetIfMode());
                Assert.True(id.SetRedundancyMasteringSlave(slave));
                Assert.True(slave.IsRedundancySlave);
                id.IncrementUserCounter(1);
                id.ClearStatistics();
                // ClearStatistics zeroes the user counter as well as the transmit count.
                Assert.Equal((0u, 0u), (id.NetworkStatus.UserCounter1, id.NetworkStatus.MessagesTx));
                int before = host.Received.Count;
                id.SendCsiClosingMessage();
                id.Disconnect();
                // The closing message is recorded as 2175 and the disconnect as 2725, in that
                // order.
                Assert.Equal(new[] { 2175, 2725 }, host.Received.Skip(before).Select(r => r.Msg).ToArray());
            }
        }

        [Fact]
        public void InfoDriver_HandsSlotWritesAndUserStringsToHandlers()
        {
            var host = CsiTests.Host();
            host.Declare(40, DeviceKind.Info, 16);
            using (var client = CsiTests.Connect(host))
            using (var id = new BNCSInfoDriver("id", 40, 16))
            {
                id.Connect(false);
                var revertives = Subscribe(client, 40);
                var handler = new SlotHandler { Slot = 5 };
                id.AddInfoSlotHandler(handler);
                Assert.Throws<ArgumentException>(() => id.AddInfoSlotHandler(new SlotHandler { Slot = 5 }));
                Assert.Throws<ArgumentException>(() => id.AddInfoSlotHandler(new SlotHandler { Slot = 17 }));
                var writes = new List<string>();
                id.SlotMessageReceived += (s, e) => writes.Add($"{e.Slot} {e.Message} {e.HandleResult}");
                client.InfoWrite(40, 5, "take");
                client.InfoWrite(40, 6, "free");
                // SlotMessageReceived fires for every write, reporting Success where a handler
                // holds the slot and NoHandler otherwise.
                Assert.Equal(new[] { "5 take Success", "6 free NoHandler" }, writes.ToArray());
                // Only the handled slot produces a revertive, carrying the handler's upper-cased
                // text.
                Assert.Equal(("take", "IR 40 5 'TAKE'"), (handler.Written, revertives.Single()));

                BncsDatabaseChangeEventArgs change = null;
                id.DatabaseChanged += (s, e) => change = e;
                client.RouterModify(40, 1, 5, "Label", false);
                // A change to database 1 at index 5 reaches the slot 5 handler, which records
                // database 1, and the event carries the writing workstation 42.
                Assert.Equal(("Label", HandleInfoDatabaseResult.Success, 1u, 42u), (change.DatabaseValue, change.HandleResult, handler.Database, change.Workstation));

                id.RemoveInfoSlotHandler(5);
                Assert.False(id.InfoSlotHandlerExists(5));
                client.InfoWrite(40, 5, "again");
                // After removal, writes to slot 5 fall back to NoHandler.
                Assert.Equal("5 again NoHandler", writes.Last());
            }
        }

        /// <summary>
        /// A set of info drivers keeps values before connecting, refuses unknown driver numbers and
        /// reports connect and close events per driver and once for the whole set.
        /// </summary>
        [Fact]
        public void InfoDriverSet_ConnectsSendsAndClosesAllHosts()
        {
            var host = CsiTests.Host();
            host.Declare(40, DeviceKind.Info, 16);
            host.Declare(41, DeviceKind.Info, 16);
            var set = new BNCSInfoDriverSet();
            set.Add(40, 16);
            set.Add(41, 16);
            set.InfoSend(40, 1, "early");
            Assert.Equal("early", set.GetSlot(40, 1));
            Assert.Throws<ArgumentException>(() => set.InfoSend(42, 1, "x"));

            var events = new List<string>();
            set.HostConnected += (s, e) => events.Add("connected " + e.DriverNumber);
            set.AllHostsConnected += (s, e) => events.Add("all connected");
            set.HostClosing += (s, e) => events.Add("closing " + e.DriverNumber);
            set.AllHostsDisconnected += (s, e) => events.Add("all closed");
            set.Connect();
            set.InfoSend(40, 1, "early");
            set.InfoSend(40, 1, "early", onlyIfChanged: false);
            set.InfoSend(41, 2, "two");
            // The first send after connecting is skipped because slot 1 already holds "early";
            // forcing it with onlyIfChanged false sends it, so 2726 records "early" once.
            Assert.Equal(new[] { "early", "two" }, host.Received.Where(r => r.Msg == 2726).Select(r => r.Text).ToArray());
            set.Hosts[41].StoreRevertive(2, "");
            // Blanking slot 2 locally and then polling restores "two".
            Assert.True(set.Poll(41, 2) && set.Poll(41, 1, 2));
            Assert.Equal("two", set.GetSlot(41, 2));

            var handler = new SlotHandler { Slot = 3 };
            set.AddInfoSlotHandler(41, handler);
            BncsSlotMessageEventArgs written = null;
            set.SlotMessageReceived += (s, e) => written = e;
            using (var client = CsiTests.Connect(host))
            {
                client.RegisterAsClient();
                client.InfoWrite(41, 3, "cue");
            }
            // A separate client's write to driver 41 slot 3 reaches the handler added through the
            // set, and the set's event names driver 41.
            Assert.Equal((41u, "cue", "cue"), (written.DriverNumber, written.Message, handler.Written));

            host.Send(set.Hosts[40].LocalHandle, 2175, 0, 0);
            host.Send(set.Hosts[41].LocalHandle, 2175, 0, 0);
            // The host sending 2175 to each driver makes it raise HostClosing;
            // AllHostsDisconnected follows only after the last one.
            Assert.Equal(new[] { "connected 40", "connected 41", "all connected", "closing 40", "closing 41", "all closed" }, events.ToArray());

            set.Connect();
            int[] windows = set.Hosts.Select(h => h.WindowHandle).ToArray();
            set.Disconnect(true);
            // Disconnect(true) records 2175 from each driver's window, two in all.
            Assert.Equal(2, host.Received.Count(r => r.Msg == 2175 && windows.Contains(r.Handle)));

            var other = new BNCSInfoDriverSet();
            other.Add(40, 16);
            other.Connect();
            other.Disconnect(false);
            // Disconnect(false) instead records 2725 with the driver number in LParam.
            Assert.Contains(host.Received, r => r.Msg == 2725 && r.LParam == 40);
        }

        [Fact]
        public void RouterDriver_TakesCrosspointsSendsRevertivesAndPolls()
        {
            var host = CsiTests.Host();
            host.Declare(12, DeviceKind.Router, 16);
            using (var client = CsiTests.Connect(host))
            using (var router = new BNCSGenericRouterDriver("router", 12, 16))
            {
                router.Connect(false);
                Assert.Equal(HostDriverIFMode.TxRx, router.NetworkStatus.IFMode);
                var revertives = Subscribe(client, 12);
                // SendRevertive takes source then destination, so answering source 5 to
                // destination 3 gives "RR 12 3 5".
                router.CrosspointRequest += (s, e) => router.SendRevertive(e.Source, e.Destination);
                client.RouterCrosspoint(12, 5, 3);
                Assert.Equal(new[] { "RR 12 3 5" }, revertives.ToArray());
                // The revertive alone leaves destination 3 at source 0.
                Assert.Equal(0, router.GetSource(3));

                Assert.True(router.Poll(3));
                router.SendRevertiveIfChanged(5, 3);
                router.SendRevertiveIfChanged(5, 4);
                // The poll adds nothing to the client's list, and SendRevertiveIfChanged(5, 3) is
                // skipped as unchanged, so after the poll destination 3 holds source 5;
                // destination 4 changes and is sent.
                Assert.Equal(new[] { "RR 12 3 5", "RR 12 4 5" }, revertives.ToArray());
                Assert.True(router.Poll(1, 4) && router.Poll());
                // Source 5 now feeds destinations 3 and 4.
                Assert.Equal(new uint[] { 3, 4 }, router.GetDestList(5).ToArray());

                host.Send(router.LocalHandle, 2742, 12, (7 << 16) | 6);
                router.UpdateDestInfo(8, 7);
                // LParam (7 << 16) | 6 puts 7 in the high half and 6 in the low half, and
                // destination 6 then appears under source 7; UpdateDestInfo(8, 7) adds destination
                // 8.
                Assert.Equal(new uint[] { 6, 8 }, router.GetDestList(7).ToArray());

                BncsDatabaseChangeEventArgs change = null;
                router.DatabaseChanged += (s, e) => change = e;
                client.RouterModify(12, 0, 3, "Cam 1", true);
                // A true flag is reported as 1.
                Assert.Equal((12u, 0u, 3u, "Cam 1", 1), (change.DriverNumber, change.DatabaseNumber, change.DatabaseIndex, change.DatabaseValue, change.Flag));

                router.ChangeIfMode(HostDriverIFMode.RxOnly);
                Assert.Equal(HostDriverIFMode.RxOnly, router.GetIfMode());
                router.Disconnect();
                // Disconnect records 2735 with the driver number as LParam.
                Assert.Contains(host.Received, r => r.Msg == 2735 && r.LParam == 12);
            }
        }

        /// <summary>
        /// A size of 0 is refused, as are sends and polls before connecting and slots, sources and
        /// index ranges outside the driver's size.
        /// </summary>
        [Fact]
        public void Drivers_RejectBadSlotsDestinationsAndSizes()
        {
            var host = CsiTests.Host();
            Assert.Throws<ArgumentOutOfRangeException>(() => new BNCSInfoDriver("id", 40, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => new BNCSGenericRouterDriver("router", 12, 0));
            using (var id = new BNCSInfoDriver("id", 40, 4))
            using (var router = new BNCSGenericRouterDriver("router", 12, 16))
            using (var csi = CsiTests.Connect(host))
            {
                // Neither driver has connected yet, so sending and polling throw
                // BncsNotConnectedException.
                Assert.Throws<BncsNotConnectedException>(() => id.SendRevertive(1, "x"));
                Assert.Throws<BncsNotConnectedException>(() => router.Poll(1));
                Assert.Throws<ArgumentOutOfRangeException>(() => id.GetSlot(0));
                // Info slots run from 1 to the size, so 0 and 5 fail on a 4-slot driver.
                Assert.Throws<ArgumentOutOfRangeException>(() => id.StoreRevertive(5, "x"));
                Assert.Throws<ArgumentOutOfRangeException>(() => id.FindNextFreeSlot(3, 2));
                Assert.Throws<ArgumentOutOfRangeException>(() => router.GetSource(16));
                Assert.Throws<ArgumentOutOfRangeException>(() => router.UpdateDestInfo(0, 1));
                Assert.Throws<ArgumentOutOfRangeException>(() => csi.AddHostedDriver(HostedDriverType.Grd, 12, 0));
                BNCSHostedDriver hosted = csi.AddHostedDriver(HostedDriverType.Grd, 12, 4);
                // A second driver on number 12 is refused even with a different type.
                Assert.Throws<ArgumentException>(() => csi.AddHostedDriver(HostedDriverType.Id, 12, 4));
                Assert.Throws<ArgumentOutOfRangeException>(() => hosted.StoreValue(5, 1));
                // A start after the end is refused as ArgumentException rather than out of range.
                Assert.Throws<ArgumentException>(() => hosted.RetrievePollResults(3, 2));
            }
        }
    }
}
