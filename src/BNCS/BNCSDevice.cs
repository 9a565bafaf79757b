using GarlaTix.Logging;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Globalization;

namespace GarlaTix.BNCS
{
    /// <summary>
    /// This class represents a single BNCS host driver. This driver can be any of the HostDriverType enums. It can send to and
    /// receive from the driver.
    /// </summary>
    public abstract class BNCSDevice : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// True if resources have been released
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Number of connect messages sent since the last Connect that started from Disconnected.
        /// It is reported through ConnectAttempt.
        /// </summary>
        private int connectAttempt;
        private bool commsFail;
        private bool isRedundancySlave;
        private HostDriverType driverType;

        /// <summary>
        /// Timer used to repeat the connect message until the host responds
        /// </summary>
        protected System.Threading.Timer ConnectTimer;
        /// <summary>
        /// The message RX window thread
        /// </summary>
        protected Thread windowThread;

        /// <summary>
        /// Occurs when a property value has change
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The host BNCS driver indicates that it has changed InfoDriver or Router IO mode
        /// </summary>
        public event EventHandler<BncsIfModeEventArgs> HostIfModeChanged;

        /// <summary>
        /// The host BNCS driver indicates it is closing down
        /// </summary>
        public event EventHandler<BncsClosingEventArgs> HostClosing;
        /// <summary>
        /// The host BNCS driver indicates it has successfully connected
        /// </summary>
        public event EventHandler<BncsConnectedEventArgs> HostConnected;
        /// <summary>
        /// A user string has been received from the host BNCS driver
        /// </summary>
        public event EventHandler<BncsUserStrEventArgs> UserStringReceived;
        /// <summary>
        /// The host BNCS driver reports an internal database change
        /// </summary>
        public event EventHandler<BncsDatabaseChangeEventArgs> DatabaseChanged;
        /// <summary>
        /// Occurs when host is connect status is changed
        /// </summary>
        public event EventHandler<BncsConnectStatusChangedEventArgs> HostConnectStatusChanged;
        /// <summary>The host BNCS connect is attempting to reconnect</summary>
        public event EventHandler<BncsConnectAttemptEventArgs> ConnectAttempt;

        #region Event handlers
        protected void OnIfModeChange(BncsIfModeEventArgs e)
        {
            HostIfModeChanged?.Invoke(this, e);
        }
        protected void OnClosing(BncsClosingEventArgs e)
        {
            HostClosing?.Invoke(this, e);
        }
        protected void OnConnectAttempt(BncsConnectAttemptEventArgs e)
        {
            ConnectAttempt?.Invoke(this, e);
        }
        protected void OnConnected(BncsConnectedEventArgs e)
        {
            HostConnected?.Invoke(this, e);
        }
        protected void OnUserString(BncsUserStrEventArgs e)
        {
            UserStringReceived?.Invoke(this, e);
        }
        protected virtual void OnDatabaseChange(BncsDatabaseChangeEventArgs e)
        {
            DatabaseChanged?.Invoke(this, e);
        }
        protected void OnConnectStatusChange(BncsConnectStatusChangedEventArgs e)
        {
            //The status property can be set at any time that the host driver wants
            NetworkStatus.ConnectState = e.ConnectStatus;
            // Handlers run after ConnectState has been updated, so anything they call that checks
            // WeAreNotConnected already sees the new state.
            HostConnectStatusChanged?.Invoke(this, e);
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        /// <summary>
        /// Signal that the message RX thread has been closed after a WM_CLOSE message
        /// </summary>
        protected AutoResetEvent semaphore = new AutoResetEvent(false);

        /// <summary>
        /// Only code in this assembly can derive from this class, because it is abstract and its
        /// constructor is internal. NetworkStatus starts as Disconnected with IFMode None, which is
        /// the only state from which Connect will send.
        /// </summary>
        internal BNCSDevice()
        {
            NetworkStatus = new BncsNetworkStatus()
            {
                ConnectState = HostDriverConnectState.Disconnected,
                IFMode = HostDriverIFMode.None
            };
        }

        #region Process messages
        /// <summary>
        /// Process a User-String received from the host driver
        /// </summary>
        /// <param name="userStr">The received message</param>
        protected void ProcessUserString(string userStr)
        {
            // UserStringReceived is raised for every string first, whether or not the string
            // parses as a database change.
            OnUserString(new BncsUserStrEventArgs(userStr));
            // Only strings that match MatchUsrStrRM also raise DatabaseChanged. Group 1 is not
            // read here.
            Match rm = NativeMethods.MatchUsrStrRM.Match(userStr);
            if (rm.Success)
            {
                GroupCollection groups = rm.Groups;
                // A captured number outside the UInt32 or Int32 range makes Convert throw. By then
                // UserStringReceived has already been raised, and DatabaseChanged is not raised.
                BncsDatabaseChangeEventArgs e = new BncsDatabaseChangeEventArgs
                {
                    DriverNumber = Convert.ToUInt32(groups[2].Value, CultureInfo.InvariantCulture),
                    DatabaseNumber = Convert.ToUInt32(groups[3].Value, CultureInfo.InvariantCulture),
                    DatabaseIndex = Convert.ToUInt32(groups[4].Value, CultureInfo.InvariantCulture),
                    DatabaseValue = groups[5].ToString(),
                    Flag = Convert.ToInt32(groups[6].Value, CultureInfo.InvariantCulture),
                    Workstation = Convert.ToUInt32(groups[7].Value, CultureInfo.InvariantCulture),
                    UserString = userStr //log original string, not modified string
                };
                OnDatabaseChange(e);
            }
        }
        #endregion

        #region Logging
        /// <summary>
        /// Write a message to the application log
        /// </summary>
        protected void LogMessage(string msg, int level = 5, LogDisplayEntrySeverity severity = LogDisplayEntrySeverity.MUNDANE)
        {
            Logger.LogMessage(logMsgGen.GiveMe(msg, level, severity));
        }

        /// <summary>
        /// Write a message to the application log under the given category
        /// </summary>
        protected void LogMessage(string category, string msg, int level = 5, LogDisplayEntrySeverity severity = LogDisplayEntrySeverity.MUNDANE)
        {
            Logger.LogMessage(logMsgGen.GiveMe(msg, level, severity, category));
        }
        #endregion

        #region Protected properties
        // The host BNCS driver type (GRD, ID or CSI)
        protected HostDriverType DriverType
        {
            get => driverType;
            // The type is copied into the current NetworkStatus. Assigning a new NetworkStatus
            // later does not carry it across.
            set { driverType = value; NetworkStatus.DriverType = value; }
        }
        protected uint CopyDataCount { get; set; }
        protected Logging.LogDisplayEntryFactory logMsgGen = new Logging.LogDisplayEntryFactory() { LogCategory = "Info" };

        #endregion

        #region Public properties
        /// <summary>
        /// Alphanumeric name used for logging of host driver messages
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The host BNCS driver window handle
        /// </summary>
        public int WindowHandle { get; set; }
        /// <summary>
        /// The local message RX handle, a sort of "call back" address
        /// </summary>
        public int LocalHandle { get; set; }
        /// <summary>
        /// The host BNCS device number
        /// </summary>
        public uint DeviceNumber { get; set; }
        /// <summary>
        /// Networking statistics, an Active-X supported class type
        /// </summary>
        public BncsNetworkStatus NetworkStatus { get; set; }

        /// <summary>
        /// Determine if this device's comms with the broadcast system are failing
        /// </summary>
        public bool CommsFail
        {
            get => commsFail;
            set
            {
                // Logs only on an actual change, so repeated writes of the same value stay silent.
                // HostRedundancyMessage reads this to decide whether to accept TxRx.
                if (value != commsFail)
                {
                    commsFail = value;
                    LogMessage($"CommsFail status is now = {commsFail}", 6);
                }
            }
        }

        /// <summary>
        /// Determine if this device is a redundancy slave to a master running on this source PC.
        /// </summary>
        public bool IsRedundancySlave
        {
            get => isRedundancySlave;
            set
            {
                // Logs only on change. When true, HostRedundancyMessage obeys a REQDEVGOTXRX
                // request even while CommsFail is set.
                if (value != isRedundancySlave)
                {
                    isRedundancySlave = value;
                    LogMessage($"IsRedundancySlave status is now = {isRedundancySlave}", 6);
                }
            }
        }

        /// <summary>
        /// Returns the tag of this device
        /// </summary>
        public Object Tag
        {
            // Stored on NetworkStatus, so replacing NetworkStatus discards the tag.
            get => NetworkStatus.Tag;
            set => NetworkStatus.Tag = value;
        }

        public void ClearStatistics()
        {
            NetworkStatus.ClearCounters();
        }

        #endregion

        #region Connect/Disconnect/Poll/Handle
        /// <summary>
        /// Check connection and send a message to the host BNCS driver that we wish to connect. Raises <see cref="HostConnected"/>
        /// if the host driver has not responded yet.
        /// </summary>
        /// <param name="handle">The driver's window handle from <see cref="Proc.WndProc(ref Message)"/></param>
        /// <returns>True if connection already established - the WndProc processing can generate HostConnected and return</returns>
        protected bool Connected(int handle)
        {
            // Every call counts as a received message, including the rejected zero-handle case.
            NetworkStatus.MessagesRx++;
            // A zero handle is logged and counted as an error. WindowHandle and the connect state
            // are left unchanged, and false is returned.
            if (handle == 0)
            {
                LogMessage($"connected() called with invalid hWnd ({handle}).", 1, LogDisplayEntrySeverity.URGENT);
                NetworkStatus.Errors++;
            }
            else
            {
                WindowHandle = handle;
                LogMessage($"Connected to host BNCS driver (hWnd={WindowHandle}).", 3, LogDisplayEntrySeverity.SUCCESS);
                // Sets ConnectState to Connected, which makes the next ConnectTick dispose the
                // retry timer.
                OnConnectStatusChange(new BncsConnectStatusChangedEventArgs(HostDriverConnectState.Connected));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Disconnect the device from the broadcast system. Raises <see cref="HostClosing"/>.
        /// </summary>
        /// <exception cref="BncsNotConnectedException">There is no connection</exception>
        /// <exception cref="BncsWrongDriverTypeException">This device does not support Csi connections</exception>
        public virtual void Disconnect()
        {
            // When not connected, this counts an error and throws without sending anything.
            if (WeAreNotConnected())
            {
                NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }
            // The state becomes Disconnected and IFMode None before the close message is sent. An
            // unsupported driver type therefore still leaves the device marked disconnected when
            // it throws, and StopTimer is not reached.
            OnConnectStatusChange(new BncsConnectStatusChangedEventArgs(HostDriverConnectState.Disconnected));
            NetworkStatus.IFMode = HostDriverIFMode.None;
            LogMessage($"Disconnected from host BNCS driver '{Name}', #{DeviceNumber.ToString("000", CultureInfo.InvariantCulture)}", 1, LogDisplayEntrySeverity.URGENT);
            if (DriverType == HostDriverType.Grd)
            {
                // GRD and ID close with a message that carries the device number in lParam. CSI
                // uses WM_CLOSE with no arguments.
                NativeMethods.SendMessage(WindowHandle, 2735, 0, (int)DeviceNumber);
            }
            else if (DriverType == HostDriverType.Id)
            {
                NativeMethods.SendMessage(WindowHandle, 2725, 0, (int)DeviceNumber);
            }
            else if (DriverType == HostDriverType.Csi)
            {
                NativeMethods.SendMessage(WindowHandle, NativeMethods.WM_CLOSE, 0, 0);
            }
            else
            {
                throw new BncsWrongDriverTypeException($"Disconnect not supported for driver type {DriverType}");
            }
            NetworkStatus.MessagesTx++;
            // ConnectState is already Disconnected here. If a connect timer was ever created,
            // StopTimer raises a second Disconnected status change.
            StopTimer();
        }

        #endregion

        #region Methods
        /// <summary>
        /// Change it to I/O = TxRx or I/O = RxOnly etc. Raises <see cref="HostIfModeChanged"/>
        /// </summary>
        /// <param name="newIfMode">The new I/O mode</param>
        /// <exception cref="BncsNotConnectedException">There is no connection</exception>
        /// <exception cref="BncsWrongDriverTypeException">This device is not a ID or GRD type driver</exception>
        public void ChangeIfMode(HostDriverIFMode newIfMode)
        {
            // The not-connected path also resets IFMode to None. The wrong-type path below leaves
            // IFMode as it was.
            if (WeAreNotConnected())
            {
                NetworkStatus.Errors++;
                NetworkStatus.IFMode = HostDriverIFMode.None;
                throw new BncsNotConnectedException();
            }
            if ((DriverType != HostDriverType.Grd) && (DriverType != HostDriverType.Id))
            {
                NetworkStatus.Errors++;
                throw new BncsWrongDriverTypeException($"Cannot set TxRx mode for driver type {DriverType}");
            }
            // When the mode already matches, no message is sent and no HostIfModeChanged is
            // raised.
            if (NetworkStatus.IFMode != newIfMode)
            {
                LogMessage("Changing IfMode to " + newIfMode.ToString(), 5);
                // The requested mode goes as wParam. The return value is taken as the mode the
                // host now holds.
                int ret = NativeMethods.SendMessage(WindowHandle, 2733, (int)newIfMode, 0);
                // Enum.Parse accepts any numeric string, so an undefined return value does not
                // throw here. It simply differs from newIfMode and takes the rejection path below.
                HostDriverIFMode returnedIfMode = (HostDriverIFMode)Enum.Parse(typeof(HostDriverIFMode), ret.ToString(CultureInfo.InvariantCulture));
                NetworkStatus.MessagesTx++;
                if (returnedIfMode != newIfMode)
                {
                    // On rejection the local mode becomes None rather than keeping the previous
                    // one, and no event is raised.
                    NetworkStatus.IFMode = HostDriverIFMode.None;
                    NetworkStatus.Errors++;
                    throw new BncsIfModeException("Host driver did not accept new IfMode");
                }
                NetworkStatus.IFMode = returnedIfMode;
                OnIfModeChange(new BncsIfModeEventArgs(returnedIfMode));
            }
        }

        /// <summary>
        /// Discover what the host driver thinks its TxRx status is
        /// </summary>
        /// <returns>The received new IO mode</returns>
        /// <exception cref="BncsNotConnectedException">There is no connection</exception>
        /// <exception cref="BncsWrongDriverTypeException">This device is not a ID or GRD type driver</exception>
        public HostDriverIFMode GetIfMode()
        {
            // Same guards as ChangeIfMode, but the host is always queried, even when IFMode is
            // already known.
            if (WeAreNotConnected())
            {
                NetworkStatus.Errors++;
                NetworkStatus.IFMode = HostDriverIFMode.None;
                throw new BncsNotConnectedException();
            }
            if ((DriverType != HostDriverType.Grd) && (DriverType != HostDriverType.Id))
            {
                NetworkStatus.Errors++;
                throw new BncsWrongDriverTypeException($"Cannot get TxRx mode from driver type {DriverType}");
            }
            LogMessage("Asking IFMode", 5);
            try
            {
                int ret = NativeMethods.SendMessage(WindowHandle, 2732, 0, 0);
                NetworkStatus.IFMode = (HostDriverIFMode)Enum.Parse(typeof(HostDriverIFMode), ret.ToString(CultureInfo.InvariantCulture));
                NetworkStatus.MessagesTx++;
                LogMessage("IFMode is " + NetworkStatus.IFMode, 5);
            }
            catch (Exception ex)
            {
                // Any failure in the send or the parse leaves IFMode as None. It is rethrown as
                // BncsIfModeException carrying only the original message text, not the exception
                // itself.
                NetworkStatus.IFMode = HostDriverIFMode.None;
                throw new BncsIfModeException("Exception requesting IFMode: " + ex.Message);
            }
            return NetworkStatus.IFMode;
        }

        /// <summary>
        /// Used by client connections when required
        /// </summary>
        public void StopTimer()
        {
            // Does nothing if no timer was ever created. The field keeps the disposed timer, so
            // each later call disposes it again, logs again, and again raises Disconnected if not
            // connected.
            if (ConnectTimer != null)
            {
                ConnectTimer.Dispose();
                LogMessage("Stopping connect timer for '" + Name + "'");
                // Only a device that is not Connected reports Disconnected here. Stopping the
                // timer on a connected device leaves its state alone.
                if (WeAreNotConnected())
                {
                    OnConnectStatusChange(new BncsConnectStatusChangedEventArgs(HostDriverConnectState.Disconnected));
                }
            }
        }

        /// <summary>
        /// Stop the message RX thread, usually called during disconnect
        /// </summary>
        /// <returns>True if the thread existed</returns>
        public bool StopThread()
        {
            // Returns false only when no thread was ever assigned. A thread that has already
            // exited still returns true.
            if (windowThread == null) return false;
            try
            {
                if (windowThread.IsAlive)
                {
                    LogMessage("Sending WM_CLOSE to message RX window thread.");
                    // SendMessage blocks until the RX window has handled WM_CLOSE, so the 500 ms
                    // join starts after that.
                    NativeMethods.SendMessage(LocalHandle, NativeMethods.WM_CLOSE, 0, 0);
                    LogMessage("Waiting 500ms for RX window thread to exit.");

                    if (!windowThread.Join(500))
                    {
                        LogMessage("Thread didn't terminate cleanly, calling Abort().");
                        windowThread.Abort();
                    }
                    else
                    {
                        LogMessage("Thread terminated cleanly.");
                    }
                }
            }
            // do nothing on exceptions
            catch (NullReferenceException)
            { }
            catch (Win32Exception)
            {
                LogMessage("Disconnect Win32 exception", 1, LogDisplayEntrySeverity.URGENT);
            }
            return true;
        }

        /// <summary>
        /// Send a BBC_CSICLOSING message to the host driver
        /// </summary>
        /// <exception cref="BncsNotConnectedException">There is no connection</exception>
        /// <exception cref="BncsWrongDriverTypeException">This device is not a ID or GRD type driver</exception>
        public void SendCsiClosingMessage()
        {
            if (WeAreNotConnected())
            {
                NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }
            // Only GRD and ID drivers accept this. The message carries the device number in
            // lParam.
            if ((DriverType == HostDriverType.Grd) || (DriverType == HostDriverType.Id))
            {
                LogMessage("Sending BBC_CSICLOSING message to host");
                NativeMethods.SendMessage(WindowHandle, 2175, 0, (int)DeviceNumber);
                NetworkStatus.MessagesTx++;
            }
            else
            {
                throw new BncsWrongDriverTypeException($"SendCsiClosingMessage not supported for driver type {DriverType}");
            }
        }

        /// <summary>
        /// Send a connect message to the host BNCS, also used to repeat connects
        /// </summary>
        protected void SendConnectMsg()
        {
            // Counted before the type check, so an unsupported type still increments the attempt
            // number.
            connectAttempt++;
            if (DriverType == HostDriverType.Grd)
            {
                // ConnectAttempt is raised before the send, and its count includes this attempt.
                // The first attempt after Connect reports 1.
                OnConnectAttempt(new BncsConnectAttemptEventArgs(connectAttempt));
                int wndhandle = NativeMethods.GetGRDHandleFromDLL(DeviceNumber);
                if (wndhandle != -1) LogMessage($"Found window handle {wndhandle} via grd32fix.dll", 6);
                // When the window belongs to another thread, SendNotifyMessage returns without
                // waiting. Success is seen only later, through Connected. LocalHandle is passed as
                // wParam so the host can reply.
                NativeMethods.SendNotifyMessage(wndhandle, 49155, LocalHandle, (int)DeviceNumber);
            }
            else if (DriverType == HostDriverType.Id)
            {
                OnConnectAttempt(new BncsConnectAttemptEventArgs(connectAttempt));
                int wndhandle = NativeMethods.GetIDHandleFromDLL(DeviceNumber);
                if (wndhandle != -1) LogMessage($"Found window handle {wndhandle} via info32fix.dll", 6);
                NativeMethods.SendNotifyMessage(wndhandle, 49154, LocalHandle, (int)DeviceNumber);
            }
            else if (DriverType == HostDriverType.Csi)
            {
                OnConnectAttempt(new BncsConnectAttemptEventArgs(connectAttempt));
                int wndhandle = NativeMethods.GetCSIHandleFromDLL();
                if (wndhandle != -1) LogMessage($"Found window handle {wndhandle} via handleShare.dll", 6);
                // CSI connect sends 0 in lParam instead of the device number.
                NativeMethods.SendNotifyMessage(wndhandle, 49153, LocalHandle, 0);
            }
            else
            {
                // The retry timer is stopped before throwing, so a repeating tick does not throw
                // every 2 seconds.
                StopTimer();
                throw new BncsWrongDriverTypeException($"Connect not supported for driver type {DriverType}");
            }
            NetworkStatus.MessagesTx++;
        }

        /// <summary>
        /// Connect, dispatch the connection message. could also schedule retries.
        /// </summary>
        /// <param name="retry">True if you want the connection to be retried every few seconds</param>
        /// <exception cref="BncsWrongDriverTypeException">This device is not a ID or GRD type driver</exception>
        /// <exception cref="InvalidOperationException">RX message window handle is zero</exception>
        public void Connect(bool retry)
        {
            // A zero LocalHandle throws, because connect messages carry it as the reply address.
            if (LocalHandle != 0)
            {
                // Any state other than Disconnected, including Connecting, makes this a no-op. A
                // second call neither resends nor starts a second timer.
                if (NetworkStatus.ConnectState != HostDriverConnectState.Disconnected)
                {
                    //Wait for host to respond, or retry
                }
                else
                {
                    // Restarting from Disconnected resets the count, so ConnectAttempt numbering
                    // starts again at 1.
                    connectAttempt = 0;
                    OnConnectStatusChange(new BncsConnectStatusChangedEventArgs(HostDriverConnectState.Connecting));
                    LogMessage("Connecting to BNCS host..", 2);
                    SendConnectMsg();
                    if (retry)
                    {
                        // Retries every 2000 ms, with the first retry 2000 ms after the initial
                        // send. With no reply, attempts 2, 3 and 4 go out at about 2 s, 4 s and 6
                        // s. Ticks run on a thread-pool thread.
                        ConnectTimer = new System.Threading.Timer(new TimerCallback(ConnectTick), null,
                            TimeSpan.FromMilliseconds(2000.0), TimeSpan.FromMilliseconds(2000.0));
                    }
                }
            }
            else
            {
                throw new InvalidOperationException("Cannot connect to host BNCS driver, message RX window handle is zero");
            }
        }
        /// <summary>
        /// Timer callback to retry the connect message to the host
        /// </summary>
        /// <param name="state">object tied to the timer, not used</param>
        protected void ConnectTick(object state)
        {
            //Give up when we connect
            if (NetworkStatus.ConnectState == HostDriverConnectState.Connected)
            {
                // The timer disposes itself on the first tick after Connected. Until then the
                // connect message repeats indefinitely.
                ConnectTimer.Dispose();
                return;
            }
            LogMessage("No response from host BNCS driver '" + Name + "', retrying connect", 1, LogDisplayEntrySeverity.WARNING);
            //This timer thread is not the WndProc Rx thread, there is no conflict with both of them sending datamsg messages
            SendConnectMsg();
        }

        /// <summary>
        /// Determine either if (this device is not connected) or (this device is not BNCS connected)
        /// </summary>
        /// <returns>True if not connected</returns>
        protected bool WeAreNotConnected()
        {
            // Connecting counts as not connected, so guarded operations throw until the host
            // answers.
            return (NetworkStatus.ConnectState != HostDriverConnectState.Connected);
        }

        public void IncrementUserCounter(int Counter)
        {
            // Only counters 1 and 2 exist. Any other number is ignored.
            switch (Counter)
            {
                case 1:
                    NetworkStatus.UserCounter1++;
                    break;

                case 2:
                    NetworkStatus.UserCounter2++;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Handle the redundancy and IO mode changing protocol from the BNCS host. Using in conjunction with CommsFail property.
        /// </summary>
        /// <param name="message">The message code from the host driver, modelled using BNCS_HOST_MESSAGE_CODES_B in device.h</param>
        /// <returns>True to allow the host driver to apply changes, false to tell it to stop doing that</returns>
        public bool HostRedundancyMessage(int message)
        {
            // The return value is the reply to the host: true lets it apply the change, false
            // refuses. Codes not listed here are always allowed.
            switch (message)
            {
                // Willing to go TxRx only while comms are healthy.
                case 2181:
                    LogMessage($"INQDEVGOTXRX: Currently {NetworkStatus.IFMode} and reports STATUS={(CommsFail ? "FAIL" : "OK")}. It is {(CommsFail ? "NOT " : "")}willing to go TXRX", 6);
                    return !CommsFail;
                // The inverse rule: agrees to drop to RxOnly only when comms are failing.
                case 2179:
                    LogMessage($"REQDEVGORXONLY: Currently {NetworkStatus.IFMode} and reports STATUS={(CommsFail ? "FAIL" : "OK")}. It is {(CommsFail ? "" : "NOT ")}willing to go RXONLY", 6);
                    return CommsFail;
                case 2180:
                    // A redundancy slave obeys even with CommsFail set. A host rejection of the
                    // mode is swallowed and true is still returned. Not-connected or wrong-type
                    // exceptions from ChangeIfMode still propagate to the caller.
                    if (IsRedundancySlave)
                    {
                        LogMessage($"REQDEVGOTXRX: Currently {NetworkStatus.IFMode} and reports STATUS={(CommsFail ? "FAIL" : "OK")}. It is being TOLD to go TXRX. It will capitulate because it is a redundancy slave.", 6);
                        try { ChangeIfMode(HostDriverIFMode.TxRx); }
                        catch (BncsIfModeException) { }
                        return true;
                    }
                    LogMessage($"REQDEVGOTXRX: Currently {NetworkStatus.IFMode} and reports STATUS={(CommsFail ? "FAIL" : "OK")}. It is being TOLD to go TXRX. It will {(CommsFail ? "NOT " : "")}capitulate.", 6);
                    if (CommsFail)
                    {
                        return false;
                    }
                    try { ChangeIfMode(HostDriverIFMode.TxRx); }
                    catch (BncsIfModeException) { }
                    return true;
                // Always yields: switches to RxOnly and returns true, with the same exception
                // handling as above.
                case 2190:
                    LogMessage($"DEVICEIDINUSE: Currently {NetworkStatus.IFMode} and is being TOLD to go RXONLY. It will capitulate.", 6);
                    try { ChangeIfMode(HostDriverIFMode.RxOnly); }
                    catch (BncsIfModeException) { }
                    return true;
            }
            return true;
        }
        #endregion

        #region IDisposable Implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Free resources used by the class
        /// </summary>
        /// <param name="disposing">True to also free managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls do nothing. StopTimer may raise a Disconnected status change during
            // disposal if the device is not connected.
            if (!disposed)
            {
                //Dispose of managed resources if invoked by Dispose method
                if (disposing)
                {
                    StopTimer();
                    StopThread();
                    semaphore.Close();
                }
            }
            disposed = true;
        }
        #endregion
    }
}
