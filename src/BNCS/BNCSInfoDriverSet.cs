/*
 * Keeps InfoDrivers keyed by driver number and re-raises their slot message, connect and closing
 * events from the set. After each connect or close it checks every driver and raises an
 * all-connected or all-disconnected event when all agree. Driver-number calls throw
 * ArgumentException for an unknown driver, otherwise delegate to that driver.
 */
using GarlaTix.Logging;
using System;
using System.Linq;

namespace GarlaTix.BNCS {
    public class BNCSInfoDriverSet {
        /// <summary>
        /// Keyed by each driver's DeviceNumber, so Contains and the indexer used throughout take a
        /// driver number.
        /// </summary>
        public BNCSInfoDriverKeyedCollection Hosts { get; set; } = new BNCSInfoDriverKeyedCollection();

        #region Events
        public event EventHandler AllHostsConnected;
        private void OnAllHostsConnected() {
            AllHostsConnected?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler AllHostsDisconnected;
        private void OnAllHostsDisconnected() {
            AllHostsDisconnected?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<BncsConnectedEventArgs> HostConnected;
        private void OnHostConnected(uint number) {
            HostConnected?.Invoke(this, new BncsConnectedEventArgs(number));
        }

        public event EventHandler<BncsClosingEventArgs> HostClosing;

        private void OnHostClosing(uint number) {
            HostClosing?.Invoke(this, new BncsClosingEventArgs(number));
        }

        public event EventHandler<BncsSlotMessageEventArgs> SlotMessageReceived;

        private void OnSlotMessageReceived(BncsSlotMessageEventArgs e) {
            SlotMessageReceived?.Invoke(this, e);
        }
        #endregion

        readonly LogDisplayEntryFactory logMsgGen = new LogDisplayEntryFactory() { LogCategory = "Info", LogSubsection = "InfoDriver" };

        /// <summary>
        /// A number already in Hosts is ignored, so calling again with another size leaves the
        /// existing driver unchanged; size 0 makes the driver constructor throw before anything is
        /// added.
        /// </summary>
        public void Add(uint number, uint size = 4096) {
            if (!Hosts.Contains(number)) {
                // The name pads the number to three digits, e.g. 7 gives "ID 007"; the constructor
                // blocks until the driver's listener thread has tried to create its window.
                var newId = new BNCSInfoDriver("ID " + number.ToString("000"), number, size);
                newId.SlotMessageReceived += Host_SlotMessageReceived;
                newId.HostConnected += Host_HostConnected;
                newId.HostClosing += Host_HostClosing;
                Hosts.Add(newId);
            }
        }

        public void AddInfoSlotHandler(uint driver, IHandleInfoSlot handler) {
            if (!Hosts.Contains(driver)) { throw new ArgumentException("No InfoDriver host defined at that driver number", "driver"); }
            Hosts[driver].AddInfoSlotHandler(handler);
        }

        /// <summary>
        /// Raises the per-host event first, then scans the drivers and stops at the first one not
        /// Disconnected; only when none remains does the all-disconnected event fire.
        /// </summary>
        private void Host_HostClosing(object sender, BncsClosingEventArgs e) {
            var host = (BNCSInfoDriver)sender;
            OnHostClosing(host.DeviceNumber);
            bool allClosed = true;
            lock (Hosts) {
                foreach (var host2 in Hosts) { if (host2.NetworkStatus.ConnectState != HostDriverConnectState.Disconnected) { allClosed = false; break; } }
            }
            if (allClosed) { OnAllHostsDisconnected(); }
        }

        /// <summary>
        /// With drivers 1 and 2, connecting 1 raises only HostConnected; connecting 2 also raises
        /// AllHostsConnected if 1 is still Connected.
        /// </summary>
        private void Host_HostConnected(object sender, BncsConnectedEventArgs e) {
            var driver = (BNCSInfoDriver)sender;
            OnHostConnected(driver.DeviceNumber);
            bool allConnected = true;
            lock (Hosts) {
                foreach (var host in Hosts) { if (host.NetworkStatus.ConnectState != HostDriverConnectState.Connected) { allConnected = false; break; } };
            }
            if (allConnected) { OnAllHostsConnected(); }
        }

        private void Host_SlotMessageReceived(object sender, BncsSlotMessageEventArgs e) {
            OnSlotMessageReceived(e);
        }

        public void Connect() {
            foreach (var host in Hosts) { host.Connect(true); }
        }


        /// <summary>
        /// Only connected drivers are closed, by closing message plus timer stop when shiftPressed
        /// is true or by Disconnect otherwise, yet every driver is disposed and stays in Hosts.
        /// </summary>
        public void Disconnect(bool shiftPressed) {
            foreach (var host in Hosts) {
                if (host.NetworkStatus.ConnectState == HostDriverConnectState.Connected) {
                    if (shiftPressed) {
                        host.SendCsiClosingMessage();
                        host.StopTimer();
                    }
                    else {
                        host.Disconnect();
                    }
                }
                host.Dispose();
            }
        }

        /// <summary>
        /// slotDescription only appears in the log; an out-of-range slot throws
        /// ArgumentOutOfRangeException from the driver.
        /// </summary>
        public void InfoSend(uint driver, uint slot, string message, string slotDescription = "", bool onlyIfChanged = true) {
            if (!Hosts.Contains(driver)) {
                throw new ArgumentException("No InfoDriver host defined at that driver number", "driver");
            }
            else {
                var host = Hosts[driver];
                //store locally and put onto the network
                LogMessage("New value for slot " + slot + " (" + slotDescription + ") = '" + message + "'", 2);
                // When not connected the value is only stored locally, so a later InfoSend of the
                // same value with onlyIfChanged finds it equal and sends nothing.
                if (host.NetworkStatus.ConnectState == HostDriverConnectState.Connected) {
                    //store the message to BNCS - onlyIfChanged will decide this
                    if (onlyIfChanged) {
                        // GetSlot gives empty for a slot never stored, so sending "" to a fresh
                        // slot sends nothing, while null differs and is sent.
                        if (!string.Equals(host.GetSlot(slot), message)) {
                            host.SendRevertive(slot, message);
                        }
                    }
                    else {
                        host.SendRevertive(slot, message);
                    }
                }
                else {
                    //NOT connected, instead store the message locally
                    host.StoreRevertive(slot, message);
                    LogMessage("ID_NOT_CONNECTED: " + slot + " => '" + message + "'", 5, LogDisplayEntrySeverity.WARNING);
                }
            }
        }

        public string GetSlot(uint driver, uint slot) { //throws ArgumentException, ArgumentOutOfRange
            if (!Hosts.Contains(driver)) { throw new ArgumentException("No InfoDriver host defined at that driver number", "driver"); }
            return Hosts[driver].GetSlot(slot);
        }

        public bool Poll(uint driver, uint slot) { //throws ArgumentException, ArgumentOutOfRange, BncsNotConnectedException, BncsCommunicationException
            if (!Hosts.Contains(driver)) { throw new ArgumentException("No InfoDriver host defined at that driver number", "driver"); }
            return Hosts[driver].Poll(slot);
        }

        /// <summary>
        /// If startSlot exceeds endSlot nothing is polled and true is returned; a failing slot
        /// throws and ends the range.
        /// </summary>
        public bool Poll(uint driver, uint startSlot, uint endSlot) { //throws ArgumentException, ArgumentOutOfRange, BncsNotConnectedException, BncsCommunicationException
            if (!Hosts.Contains(driver)) { throw new ArgumentException("No InfoDriver host defined at that driver number", "driver"); }
            return Hosts[driver].Poll(startSlot, endSlot);
        }

        /// <summary>
        /// sends to log, but injects "Info" and "InfoDriver" into the right places.
        /// </summary>
        private void LogMessage(string msg, int level = 5, LogDisplayEntrySeverity severity = LogDisplayEntrySeverity.MUNDANE) {
            Logger.LogMessage(logMsgGen.GiveMe(msg, level, severity: severity));
        }

    }
}
