using System;
using System.Threading;
using System.Windows.Forms;              //Needed for windows messages
using System.Collections.Generic;   //For storing slot contents
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;              //For converting to/from invariant values
using System.Runtime.InteropServices;    //For marshalling callbacks
using GarlaTix.Logging;
using System.Linq;

namespace GarlaTix.BNCS {
    /// <summary>
    ///  BNCS InfoDriver object model for revertive/Id processing
    /// </summary>
    public sealed class BNCSInfoDriver : BNCSDevice {

        /***********************************************************************/
        //public methods/properties
        /***********************************************************************/
        public uint SlotCount { get; }

        /// <summary>
        /// Event raised when a message arrives at the BNCS Id slot being monitored from the BNCS host
        /// A client event handler function should be assigned to this event in order to handle any 
        /// incoming messages. Message data is hosted in the arguments.
        /// </summary>
        public event EventHandler<BncsSlotMessageEventArgs> SlotMessageReceived;
        #region OnSlotMessage ()
        /// <summary>
        /// Passes the incoming slot message to the registered slot handler (if any), stores the
        /// handling result in the arguments and then raises the SlotMessageReceived event.
        /// </summary>
        private void OnSlotMessage(BncsSlotMessageEventArgs e) {
            // Stays NoHandler when no handler is registered for the slot, so subscribers can tell
            // an unclaimed write from a failed one.
            var handleResult = HandleInfoWriteResult.NoHandler;
            // Holding the lock across the handler call keeps it from being removed mid-call, but a
            // handler that adds or removes handlers runs inside this lock.
            lock (iwHandlers) {
                if (iwHandlers.ContainsKey(e.Slot)) {
                    handleResult = iwHandlers[e.Slot].HandleInfoWrite(e.Message);
                    var severity = handleResult == HandleInfoWriteResult.Success ? LogDisplayEntrySeverity.OK : LogDisplayEntrySeverity.WARNING;
                    LogMessage("InfoSlotHandler", $"IW handler result: {handleResult}", 5, severity);
                }
                // Set before the event is raised, so SlotMessageReceived subscribers see the
                // handler's outcome.
                e.HandleResult = handleResult;
            }
            // Raised outside the lock so subscribers cannot block handler registration on other
            // threads.
            SlotMessageReceived?.Invoke(this, e);
        }
        #endregion OnSlotMessage ()

        #region OnDatabaseChange ()
        ///<summary>
        /// Passes the database change to the slot handler registered for the database index (if any),
        /// stores the handling result in the arguments and then lets the base class raise its event.
        /// </summary>
        protected override void OnDatabaseChange(BncsDatabaseChangeEventArgs e) {
            var handleResult = HandleInfoDatabaseResult.NoHandler;
            lock (iwHandlers) {
                // Handlers are looked up by database index, so the slot handler map serves both
                // slot writes and database changes keyed the same way.
                if (iwHandlers.ContainsKey(e.DatabaseIndex)) {
                    handleResult = iwHandlers[e.DatabaseIndex].HandleInfoDatabase(e.DatabaseNumber, e.DatabaseValue);
                    var severity = handleResult == HandleInfoDatabaseResult.Success ? LogDisplayEntrySeverity.OK : LogDisplayEntrySeverity.WARNING;
                    LogMessage("InfoSlotHandler", $"Database handler result: {handleResult}", 5, severity);
                }
                e.HandleResult = handleResult;
            }
            // Called after HandleResult is set so base class subscribers see the handler's
            // outcome.
            base.OnDatabaseChange(e);
        }
        #endregion OnDatabaseChange ()

        /***********************************************************************/
        //lifecycle
        /***********************************************************************/
        /// <summary>
        /// BNCSInfoDriver::BNCSInfoDriver
        /// Constructor, takes incoming name, number and slot count.  Starts a thread for message monitoring as well.
        /// </summary>
        /// <param name="name">Human readable name of the InfoDriver object</param>
        /// <param name="number">InfoDriver number from the BNCS matrix</param>
        /// <param name="size">Number of slot entries to store internally for this InfoDriver</param>
        public BNCSInfoDriver(string name, uint number, uint size = 4096) {
            Name = name;
            DeviceNumber = number;
            DriverType = HostDriverType.Id;
            logMsgGen.LogSubsection = name;
            // Assigned before the zero check below, but an exception thrown from the constructor
            // discards the object anyway.
            SlotCount = size;

            //size parameter must be valid
            if (size == 0) {
                throw new ArgumentOutOfRangeException("size", "ID size is out of range");
            }

            //Log this event
            LogMessage($"Created new BNCS InfoDriver '{Name}', #{DeviceNumber.ToString("000", CultureInfo.InvariantCulture)} with {size} slots.", 5, LogDisplayEntrySeverity.OK);
            //Start message handling thread
            windowThread = new Thread(this.ListenerThread);

            // Locks on the new Thread object only; nothing else shown locks on it.
            lock (windowThread) {
                //Ensure the thread has a unique name (useful when debugging)
                windowThread.Name = "BNCS message listener window for " + Name;
                //Start listening thread
                windowThread.Start();
            }
            // Blocks until ListenerThread has tried to create the receive window, so
            // WindowHandle-dependent calls made right after construction see a set LocalHandle, or
            // 0 on failure.
            semaphore.WaitOne();
        }

        /// <summary>
        /// Returns whether a handler is registered for the slot
        /// </summary>
        public bool InfoSlotHandlerExists(uint slot) {
            lock (iwHandlers) {
                return iwHandlers.ContainsKey(slot);
            }
        }

        /// <summary>
        /// Adds a handler to this InfoDriver for responding to incoming IW messages to Id slots.
        /// </summary>
        public void AddInfoSlotHandler(IHandleInfoSlot handler) {
            lock (iwHandlers) {
                // A slot can hold one handler; remove the old one first to replace it.
                if (iwHandlers.ContainsKey(handler.Slot)) { throw new ArgumentException("There is already a handler defined", "slot"); }
                // Slots are numbered from 1 to SlotCount, so 0 is rejected. Example: with 4096
                // slots, 1 to 4096 are valid.
                if (handler.Slot == 0 || handler.Slot > SlotCount) { throw new ArgumentException("Out of range", "handler.Slot"); }
                iwHandlers.Add(handler.Slot, handler);
                // Subscribed under the lock together with the Add, so a registered handler is
                // always wired for revertive requests.
                handler.InfoRevertiveRequested += InfoSlotHandler_InfoRevertiveRequested;
            }
        }

        public void RemoveInfoSlotHandler(uint slot) {
            lock (iwHandlers) {
                if (!iwHandlers.ContainsKey(slot)) { throw new ArgumentException("There is no handler defined", "slot"); }
                // Unsubscribed before removal so the driver holds no reference to the handler
                // afterwards.
                iwHandlers[slot].InfoRevertiveRequested -= InfoSlotHandler_InfoRevertiveRequested;
                iwHandlers.Remove(slot);
            }

        }

        /// <summary>
        /// Requests arriving while not connected are only logged and are dropped, not queued.
        /// </summary>
        private void InfoSlotHandler_InfoRevertiveRequested(object sender, InfoRevertiveRequestedEventArgs e) {
            LogMessage("InfoSlotHandler", $"IR request: slot {e.Slot} message '{e.SlotMessage}'", 5, LogDisplayEntrySeverity.MUNDANE);
            if (NetworkStatus.ConnectState == HostDriverConnectState.Connected) {
                try {
                    SendRevertive(e.Slot, e.SlotMessage);
                }
                catch (Exception ex) {
                    LogMessage("InfoSlotHandler", $"Error sending IR: {ex.Message}", 1, LogDisplayEntrySeverity.ERROR);
                }
            }
        }

        /*************************************************************/
        //Find next free slot with blank contents within specified range
        /// <summary>
        /// Searches the local store for the next free Id slot 
        /// </summary>
        /// <param name="startIndex">First slot number to consider</param>
        /// <param name="endIndex">Slot number to end the search at</param>
        /// <returns>The slot number that was the next free in the range specified, or 0 if none</returns>
        public uint FindNextFreeSlot(uint startIndex, uint endIndex) {
            if (startIndex > endIndex) { throw new ArgumentOutOfRangeException("startIndex", "Start index is greater than the EndIndex"); }
            if (startIndex < 1 || startIndex > SlotCount) throw new ArgumentOutOfRangeException("startIndex", "StartIndex out of range");
            if (endIndex < 1 || endIndex > SlotCount) throw new ArgumentOutOfRangeException("endIndex", "EndIndex out of range");

            // Both ends are inclusive. Example: 10 to 12 checks slots 10, 11 and 12.
            lock (slotStore) {
                for (uint i = startIndex; i <= endIndex; i++) {
                    // A slot never stored counts as free, the same as one holding an empty or null
                    // string.
                    if (!slotStore.ContainsKey(i)) {
                        return i;
                    }
                    else {
                        if (string.IsNullOrEmpty(slotStore[i])) {
                            return i;
                        }
                    }
                }
            }
            // 0 is never a valid slot, so it works as the "none found" result.
            return 0;
        }

        /// <summary>
        /// Sends the message passed through to the BNCS host InfoDriver.  Host driver must be connected or an exception 
        /// is raised.  Also stores a local copy of the revertive message.  Will truncate the message to 255 chars is it exceeds this.
        /// </summary>
        /// <param name="slotNumber">Driver "slot" to store the message in</param>
        /// <param name="message">The string Id message to send</param>
        /// <param name="updateNetwork">if false, the message is only stored locally and not sent to the host</param>
        /// <exception cref="BncsNotConnectedException">Raised if the driver is not connected at the time of the request</exception>
        /// <exception cref="ArgumentOutOfRangeException">Raised if the slot number is out of range</exception>
        /// <exception cref = "BncsCommunicationException" > Raised if an error occurs within the the bncs native(win32) dll </exception>
        public bool SendRevertive(uint slotNumber, string message, bool updateNetwork) {
            if (WeAreNotConnected()) {
                NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }

            if ((slotNumber > 0) && (slotNumber <= SlotCount)) {
                // A null message is sent and stored as empty, so GetSlot never returns null for a
                // slot sent through here.
                if (message == null) message = string.Empty;
                // The 255 limit applies before logging, sending and storing, so the local copy
                // matches what was sent.
                if (message.Length > 255) message = message.Substring(0, 255);
                string msg = "Storing '" + message + "' in '" + Name + "' slot " + slotNumber.ToString("0000", CultureInfo.InvariantCulture);
                if (updateNetwork == false) msg += " (but not updating network!)";
                LogMessage(msg, 5);
                if (updateNetwork) NetworkStatus.MessagesTx++;
                // ANSI conversion means characters outside the system code page are not sent as
                // written. The buffer must be freed, which the finally block does.
                IntPtr msgPointer = Marshal.StringToHGlobalAnsi(message);
                try {
                    if (updateNetwork) {
                        // Length + 1 counts the terminating null that StringToHGlobalAnsi appends.
                        // Example: "ABC" is sent as 4 bytes.
                        NativeMethods.BNCS32TxMessage(this.WindowHandle, 2726 /*IDREVIW*/, (int)slotNumber, msgPointer, 1 /*last piece*/, message.Length + 1);
                    }
                    // The local copy is updated only after the native send returns without
                    // throwing.
                    StoreRevertive(slotNumber, message);
                    return true;
                }
                catch (Exception e) {
                    NetworkStatus.Errors++;
                    throw new BncsCommunicationException("Exception (" + e.Message + ") sending revertive to InfoDriver");
                }
                finally {
                    // Runs on success and on failure, so the unmanaged copy is never leaked.
                    Marshal.FreeHGlobal(msgPointer);
                }
            }
            else {
                NetworkStatus.Errors++;
                throw new ArgumentOutOfRangeException("slotNumber", "Slot '" + slotNumber.ToString("0000", CultureInfo.InvariantCulture) + "' is out of range");
            }
        }

        /// <summary>
        /// convenience overload - always updates the network
        /// </summary>
        public bool SendRevertive(uint slotNumber, string message) {
            // Returns true or throws; the false branch is only reached if the three-argument
            // overload returns false.
            if (SendRevertive(slotNumber, message, true)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Send the revertive only if it has changed from the current contents of the slot
        /// </summary>
        public bool SendRevertiveIfChanged(uint slotNumber, string message) {
            // Compares against the local store, not the host. A slot whose value was changed
            // elsewhere and not polled may be skipped wrongly.
            if (!string.Equals(message, GetSlot(slotNumber))) {
                if (SendRevertive(slotNumber, message, true)) {
                    return true;
                }
                return false;
            }
            // An unchanged value counts as success even though nothing was sent.
            return true;
        }

        /// <summary>
        ///Forces the BNCS host InfoDriver to look-up the nominated slot and send back its contents, and store them locally.  They can then be
        ///accessed with BNCSInfoDriver::GetSlot 
        /// </summary>
        /// <param name="slotNumber">Driver slot number to get</param>
        /// <exception cref="BncsNotConnectedException">Raised if the driver is not connected at the time of the request</exception>
        ///<exception cref = "BncsCommunicationException" > Raised if an error occurs within the the bncs native(win32) dll </exception>
        public bool Poll(uint slotNumber) {
            if (WeAreNotConnected()) {
                NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }

            if ((slotNumber > 0) && (slotNumber <= SlotCount)) {
                LogMessage("Retrieving slot " + slotNumber.ToString("0000", CultureInfo.InvariantCulture), 6);
                NetworkStatus.MessagesTx++;
                // 512 bytes are handed to the native call as the reply buffer, and the reply is
                // read back from it.
                IntPtr msgPointer = Marshal.AllocHGlobal(512);
                try {
                    NativeMethods.BNCS32TxMessage(this.WindowHandle, 2727 /*IDGETIW*/, (int)slotNumber, msgPointer, 1 /*last piece*/, 512);
                    // Reads up to the first null byte, so the native call must terminate the reply
                    // within the buffer.
                    string msg = Marshal.PtrToStringAnsi(msgPointer);
                    NetworkStatus.MessagesRx++;
                    StoreRevertive(slotNumber, msg);
                    LogMessage("Contents of slot " + slotNumber.ToString("0000", CultureInfo.InvariantCulture) + ": " + msg, 6);
                    return true;
                }
                catch (Exception e) {
                    NetworkStatus.Errors++;
                    throw new BncsCommunicationException("Exception (" + e.Message + ") retrieving slot from InfoDriver");
                }
                finally {
                    Marshal.FreeHGlobal(msgPointer);
                }
            }
            else {
                NetworkStatus.Errors++;
                throw new ArgumentOutOfRangeException("slotNumber", "Slot '" + slotNumber.ToString("0000", CultureInfo.InvariantCulture) + "' is out of range");
            }
        }

        /// <summary>
        /// Calls BNCSInfoDriver::Poll repeatedly for the slot range passed through
        /// </summary>
        public bool Poll(uint startSlot, uint endSlot) {
            Stopwatch s = new Stopwatch();
            s.Start();
            LogMessage("Polling host for slots " + startSlot + " to " + endSlot, 5);
            // Stops at the first failing slot. Slots polled before it keep their refreshed values.
            // A range starting at 0 throws on the first Poll.
            for (uint i = startSlot; i <= endSlot; i++) {
                if (!Poll(i)) {
                    return false;
                }
            }
            s.Stop();
            LogMessage("Polled host for slot " + startSlot + " to " + endSlot + " in " + s.ElapsedMilliseconds + "ms", 5);
            return true;
        }

        /// <summary>
        /// Returns the local store contents for the slot requested
        /// Doesn't poll the host to refresh the store, see BNCSInfoDriver::Poll for that.
        /// </summary>
        /// <param name="slotNumber">Number of the Id slot to find</param>
        /// <returns>The string that was last retrieved from, or sent to, the host for that driver and slot</returns>
        public string GetSlot(uint slotNumber) {
            if ((slotNumber > 0) && (slotNumber <= SlotCount)) {
                lock (slotStore) {
                    if (slotStore.ContainsKey(slotNumber)) {
                        return slotStore[slotNumber];
                    }
                }
                // An unknown slot reads as empty, the same as a slot holding an empty string.
                return System.String.Empty;
            }
            else {
                throw new ArgumentOutOfRangeException("slotNumber", "Slot '" + slotNumber.ToString("0000", CultureInfo.InvariantCulture) + "' is out of range");
            }
        }

        /// <summary>
        /// Stores the message passed through in the slot defined in the local
        /// slot store.
        /// </summary>
        /// <param name="slotNumber">Id slot number to store the revertive in locally</param>
        /// <param name="message">Messsage string to store in the revertive locally</param>
        /// <exception cref = "ArgumentOutOfRangeException" > Raised if the revertive slot doesn't exist within ID </exception>
        public void StoreRevertive(uint slotNumber, string message) {
            //no communications with the bncs, just store the revertive locally
            if ((slotNumber > 0) && (slotNumber <= SlotCount)) {
                // Unlike SendRevertive, a null message is stored as given, without being turned
                // into empty.
                // The listener thread stores revertives while callers read and send, so every
                // use of the store takes its lock.
                lock (slotStore) {
                    if (slotStore.ContainsKey(slotNumber)) {
                        slotStore[slotNumber] = message;
                    }
                    else {
                        slotStore.Add(slotNumber, message);
                    }
                }
            }
            else {
                throw new ArgumentOutOfRangeException("slotNumber", "Slot '" + slotNumber.ToString("0000", CultureInfo.InvariantCulture) + "' is out of range");
            }
        }

        /// <summary>
        /// Sets this device as the master driver for the slave InfoDriver passed through
        /// as an object.  Returns true if the request to redundancy mastering was 
        /// OK.  This driver must be connected before this function is called or an
        /// exception will be raised.
        /// </summary>
        /// <param name="slaveDevice">The InfoDriver to respond to redundancy messages</param>
        /// <returns>true on a successful petition, false on a not successful return</returns>
        /// <exception cref="BncsNotConnectedException">Raised if the driver is not connected at the time of the request</exception>
        public bool SetRedundancyMasteringSlave(BNCSInfoDriver slaveDevice) {
            if (WeAreNotConnected()) {
                NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }
            // Packs the master number into the high 16 bits and the slave number into the low 16.
            // Example: master 5 and slave 6 give 0x00050006. Numbers above 65535 would overlap.
            int lParam = ((int)this.DeviceNumber << 16) | (int)slaveDevice.DeviceNumber;
            LogMessage("Sending BBC_SETREDUNDANCYMASTER to make device " + this.DeviceNumber + " a master of " + slaveDevice.DeviceNumber, 5);
            int result = NativeMethods.SendMessage(this.WindowHandle,
                            49244 /*BBC_SETREDUNDANCYMASTER*/,
                            slaveDevice.WindowHandle,
                            lParam);
            NetworkStatus.MessagesTx++;
            // The host signals success by echoing the master's device number back.
            if (result == (int)this.DeviceNumber) {
                LogMessage("Redundancy mastering request successful!", 5);
                // A driver made master of itself is not flagged as a slave.
                if (this.DeviceNumber != slaveDevice.DeviceNumber) {
                    slaveDevice.IsRedundancySlave = true;
                }
                return true;
            }
            LogMessage("Redundancy mastering request failed with response " + result, 5, LogDisplayEntrySeverity.WARNING);
            return false;
        }


        /***********************************************************************/
        // Private and protected methods/properties
        /***********************************************************************/

        private readonly Dictionary<uint, string> slotStore = new Dictionary<uint, string>();
        private readonly Dictionary<uint, IHandleInfoSlot> iwHandlers = new Dictionary<uint, IHandleInfoSlot>();

        /// <summary>
        /// Runs on its own thread so the hidden window has a message loop that BNCS messages can
        /// reach.
        /// </summary>
        private void ListenerThread() {
            LogMessage("Started BNCS message RX thread.", 5);

            BNCSRxWindow MessageRxWindow = null;
            try {
                MessageRxWindow = new BNCSRxWindow(ReceiveMessage);

                // LocalHandle must be set before semaphore.Set below, because the constructor
                // waits on it.
                LocalHandle = MessageRxWindow.Handle.ToInt32();
            }
            catch (Win32Exception) {
                LocalHandle = 0;
                LogMessage("FAILED to create BNCS message RX window", 1, LogDisplayEntrySeverity.ERROR);
            }
            finally {
                // Always signalled, even on failure, so the constructor never blocks forever.
                semaphore.Set();
            }

            if (LocalHandle == 0) {
                LogMessage("FAILED to create BNCS message RX window, null handle returned", 1, LogDisplayEntrySeverity.ERROR);
                return;  //termination
            }
            LogMessage("BNCS message RX Window created with handle " + LocalHandle.ToString(CultureInfo.InvariantCulture) + ".", 5);

            //runs the message loop until the thread exits or is aborted
            try {
                // Returns when the window gets WM_DESTROY, which calls Application.ExitThread.
                Application.Run();
                LogMessage("BNCS message RX Window terminated cleanly", 5);

            }
            catch (ThreadAbortException) {
                LogMessage("BNCS message RX Window thread aborted un-cleanly", 1, LogDisplayEntrySeverity.ERROR);
            }
            finally {
                // Clearing LocalHandle after the loop ends marks the driver as having no receive
                // window.
                if (MessageRxWindow != null) MessageRxWindow.DestroyHandle();
                MessageRxWindow = null;
                LocalHandle = 0;
            }
            //control should only reach here on these 2 thread termination conditions
            LogMessage("BNCS message RX Window & thread gone for good", 5);
        }

        private IntPtr ReceiveMessage(Message m) {
            string msg;
            int number;
            switch (m.Msg) {
                case 2074:  //BBC_COPYDATA
                {
                    CopyDataCount++;
                    LogMessage(CopyDataCount + " BBC_COPYDATA called (WParam: " + m.WParam + " LParam: " + m.LParam + ")", 6);
                    // The native library takes the raw message parameters and decodes the copied
                    // data itself.
                    NativeMethods.BNCS32RxMessage(m.HWnd.ToInt32(), m.WParam.ToInt32(), m.LParam.ToInt32());
                }
                break;
                case 2722:  //IDREVINFO
                    {
                        try {
                            msg = Marshal.PtrToStringAnsi(m.LParam);
                        }
                        catch (Exception e) {
                            LogMessage("Exception retrieving IDREVINFO message: " + e.Message, 1, LogDisplayEntrySeverity.ERROR);
                            NetworkStatus.Errors++;
                            break;
                        }

                        number = m.WParam.ToInt32(); //got driver number
                        // Splits on the first comma only, so commas inside the message text are
                        // kept. Example: "12,a,b" gives "12" and "a,b".
                        string[] tokens = msg.Split(",".ToCharArray(), 2); // +2 = tokens count is max 2
                        if (tokens.Length == 2) {
                            // Throws FormatException or OverflowException for a non-numeric or
                            // oversized slot field, and nothing here catches it.
                            UInt32 slot = Convert.ToUInt32(tokens[0], CultureInfo.InvariantCulture);
                            // Revertive information for other driver numbers is ignored apart from
                            // the log line below.
                            if ((uint)number == this.DeviceNumber) {
                                NetworkStatus.MessagesRx++;

                                try {
                                    StoreRevertive(slot, tokens[1]);
                                    LogMessage("Infodriver has stored revertive '" + tokens[1] + "' for slot " + slot, 6);
                                }
                                catch (ArgumentOutOfRangeException e) {
                                    LogMessage("Unable to store revertive locally: " + e.Message, 1, LogDisplayEntrySeverity.ERROR);
                                    NetworkStatus.Errors++;
                                }
                            }
                        }
                        LogMessage("IDREVINFO: '" + msg + "' wparam=" + m.WParam, 6);
                    }
                    break;
                case 2728:  //IDINFOSLOT
                    {
                        try {
                            msg = Marshal.PtrToStringAnsi(m.LParam);
                        }
                        catch (Exception e) {
                            LogMessage("exception retrieving IDSLOTMSG message: " + e.Message, 1, LogDisplayEntrySeverity.ERROR);
                            NetworkStatus.Errors++;
                            break;
                        }
                        // WParam carries the slot number. Values outside 1 to SlotCount, including
                        // negatives turned into large uints, are rejected below.
                        var slot = (uint)(m.WParam.ToInt32());
                        if ((slot > 0) && (slot <= SlotCount)) {
                            LogMessage("New msg for slot: " + slot + " data: '" + msg + "'", 5);
                            NetworkStatus.MessagesRx++;
                            OnSlotMessage(new BncsSlotMessageEventArgs(DeviceNumber, slot, msg));
                        }
                        else {
                            LogMessage("msg for out of range slot (" + slot + ") being ignored", 1, LogDisplayEntrySeverity.ERROR);
                            NetworkStatus.Errors++;
                        }
                    }
                    break;
                case 2730:  //IDUSERSTR
                    {
                        NetworkStatus.MessagesRx++;
                        try {
                            msg = Marshal.PtrToStringAnsi(m.LParam);
                        }
                        catch (Exception e) {
                            LogMessage("exception retrieving IDUSERSTR message: " + e.Message, 1, LogDisplayEntrySeverity.ERROR);
                            NetworkStatus.Errors++;
                            break;
                        }
                        LogMessage("IDUSERSTR: " + msg, 6);
                        ProcessUserString(msg);
                    }
                    break;
                case 2729:  //IDINFO
                    {
                        LogMessage("Received handle from BNCS host driver", 6);
                        // The connected event fires only if Connected accepts the handle in
                        // WParam.
                        if (Connected(m.WParam.ToInt32())) {
                            GetIfMode();
                            OnConnected(new BncsConnectedEventArgs(m.WParam.ToInt32()));
                        }
                    }
                    break;
                case 2175:  //BNCS closing
                    LogMessage("BNCS closing message received, disconnecting from BNCS", 1, LogDisplayEntrySeverity.ERROR);
                    NetworkStatus.MessagesRx++;
                    NetworkStatus.IFMode = HostDriverIFMode.None;
                    OnConnectStatusChange(new BncsConnectStatusChangedEventArgs(HostDriverConnectState.Disconnected));
                    OnClosing(new BncsClosingEventArgs());
                    break;
                //handle Redundancy messages.
                case 2179:
                case 2180:
                case 2181:
                case 2190:
                    // Returns 0 for an unhandled redundancy message and 1 for a handled one. Every
                    // other message code returns 1.
                    NetworkStatus.MessagesRx++;    //handled in the base class
                    if (!HostRedundancyMessage(m.Msg))
                        return (IntPtr)0;
                    else
                        return (IntPtr)1;    //ie handled = true
            }
            // Unrecognised messages also report as handled.
            return (IntPtr)1;
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
        }
    };
}
