using System;

namespace GarlaTix.BNCS
{
    /// <summary>
    /// BNCS change-endpoint driver "user string" message
    /// </summary>
    public class BncsUserStrEventArgs : EventArgs
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BncsUserStrEventArgs() { }

        /// <summary>
        /// Constructor initializes the field data.
        /// </summary>
        public BncsUserStrEventArgs(string message)
        {
            UserString = message;
        }
        /// <summary>
        /// The change endpoint message/userstring
        /// </summary>
        public string UserString { get; set; }
        /// <summary>
        /// Returns the raw user string, or null when it is unset. BncsDatabaseChangeEventArgs
        /// inherits this, so it prints the original string too.
        /// </summary>
        public override string ToString()
        {
            return UserString;
        }
    }

    /// <summary>
    /// The host BNCS driver signals that is has closed,  possibly due to a standby switchover
    /// </summary>
    public class BncsClosingEventArgs : EventArgs
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BncsClosingEventArgs() { }
        public BncsClosingEventArgs(uint driver)
        {
            DriverNumber = driver;
        }

        /// <summary>
        /// The host driver number if it is disconnecting
        /// </summary>
        public uint DriverNumber { get; set; }
    }

    /// <summary>
    /// The host BNCS driver confirms a client connection
    /// </summary>
    public class BncsConnectedEventArgs : EventArgs
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BncsConnectedEventArgs() { }
        /// <summary>
        /// Constructor initializes the field data.
        /// </summary>
        public BncsConnectedEventArgs(int handle)
        {
            Handle = handle;
        }
        /// <summary>
        /// Constructor initializes the field data.
        /// </summary>
        public BncsConnectedEventArgs(uint number)
        {
            // Overload resolution picks this constructor only for a uint argument. A plain int
            // literal such as 5 goes to the handle constructor instead.
            DriverNumber = number;
        }
        /// <summary>
        /// Constructor initializes the field data.
        /// </summary>
        public BncsConnectedEventArgs(int handle, uint number)
        {
            Handle = handle;
            DriverNumber = number;
        }

        /// <summary>
        /// The windows handle of the BNCS driver
        /// </summary>
        public int Handle { get; set; }
        /// <summary>
        /// The device number of the BNCS driver
        /// </summary>
        public uint DriverNumber { get; set; }
    }

    /// <summary>
    /// The host driver indicates a new input/output mode has been selected, (TxRx/RxOnly etc)
    /// Also used for reporting the response to an IO mode request
    /// </summary>
    public class BncsIfModeEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor initializes the field data.
        /// </summary>
        public BncsIfModeEventArgs(HostDriverIFMode newMode)
        {
            IfMode = newMode;
        }
        /// <summary>
        /// Default constructor
        /// </summary>
        public BncsIfModeEventArgs() { }

        /// <summary>
        /// The host driver IF mode
        /// </summary>
        public HostDriverIFMode IfMode { get; set; }
    }

    /// <summary>
    /// The connect state of networking device. Embedded stream parser is activated immediately after connect.
    /// </summary>
    public class BncsConnectStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor initializes the field data.
        /// </summary>
        public BncsConnectStatusChangedEventArgs(HostDriverConnectState newMode)
        {
            ConnectStatus = newMode;
        }
        /// <summary>
        /// Default constructor
        /// </summary>
        public BncsConnectStatusChangedEventArgs() { }

        /// <summary>
        /// The connect status of the networking device
        /// </summary>
        public HostDriverConnectState ConnectStatus { get; set; }
    }

    /// <summary>
    /// Status of network connections
    /// </summary>
    public class BncsConnectAttemptEventArgs : EventArgs
    {
        /// <summary>
        /// Starts at 1 for the first message after each Connect from Disconnected, and rises with
        /// each timer retry.
        /// </summary>
        public int AttemptCount { get; set; }

        public BncsConnectAttemptEventArgs(int AttemptCount)
        {
            this.AttemptCount = AttemptCount;
        }
    }

    /// <summary>
    /// This is a change endpoint database change event, I.E. (InfoDriver/Router)
    /// </summary>
    public class BncsDatabaseChangeEventArgs : BncsUserStrEventArgs
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BncsDatabaseChangeEventArgs() { }

        /// <summary>
        /// The host driver number
        /// </summary>
        public uint DriverNumber { get; set; }
        /// <summary>
        /// The host database (InfoType)
        /// </summary>
        public uint DatabaseNumber { get; set; }
        /// <summary>
        /// The host index
        /// </summary>
        public uint DatabaseIndex { get; set; }
        /// <summary>
        /// The host value
        /// </summary>
        public string DatabaseValue { get; set; }
        /// <summary>
        /// The flag reported with the database change
        /// </summary>
        public int Flag { get; set; }
        /// <summary>
        /// The workstation number issuing the database change (not reliable)
        /// </summary>
        public uint Workstation { get; set; }
        /// <summary>
        /// Used when reporting a change in host InfoDriver/Router database, reports errors in the host driver and database.
        /// </summary>
        public HandleInfoDatabaseResult HandleResult { get; set; }
    }

    /// <summary>
    /// Event arguments for requesting a router cross-point
    /// </summary>
    public class BncsCrosspointRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BncsCrosspointRequestEventArgs() { }
        public BncsCrosspointRequestEventArgs(uint driver, int source, uint destination)
        {
            Source = source;
            Destination = destination;
            DriverNumber = driver;
        }

        /// <summary>
        /// The target router
        /// </summary>
        public uint DriverNumber { get; set; }
        /// <summary>
        /// The source signal (negative for un-route)
        /// </summary>
        public int Source { get; set; }
        /// <summary>
        /// The output destination
        /// </summary>
        public uint Destination { get; set; }
    }
    /// <summary>
    /// Event argument for changing an infodriver database slot
    /// </summary>
    public class BncsSlotMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BncsSlotMessageEventArgs() { }
        public BncsSlotMessageEventArgs(uint driver, uint slot, string message)
        {
            Message = message;
            Slot = slot;
            DriverNumber = driver;
        }

        /// <summary>
        /// Destination infodriver number
        /// </summary>
        public uint DriverNumber { get; set; }
        /// <summary>
        /// Message to be inserted
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Target index of the change
        /// </summary>
        public uint Slot { get; set; }

        //Properties returned by the host driver
        /// <summary>
        /// Result set in database write as applicable, reports errors in the host databases.
        /// </summary>
        public HandleInfoWriteResult HandleResult { get; set; }
    }

    /// <summary>
    /// Network TxRx message event and data
    /// </summary>
    public class BncsClientTxRxNetMsgEventArgs : EventArgs
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BncsClientTxRxNetMsgEventArgs() { }

        /// <summary>Constructor initializes the field data.</summary>
        public BncsClientTxRxNetMsgEventArgs(uint reportedDriver, uint reportedWorkstation, TxRxNetMsgStatus reportedStatus)
        {
            DriverNumber = reportedDriver;
            Workstation = reportedWorkstation;
            DeviceStatus = reportedStatus;
        }

        /// <summary>The number of the redundant device that is reporting</summary>
        public uint DriverNumber { get; set; }
        /// <summary>The number of the workstation that is reporting</summary>
        public uint Workstation { get; set; }
        /// <summary>What the redundant device is broadcasting about it's status</summary>
        public TxRxNetMsgStatus DeviceStatus { get; set; }
    }

    /// <summary>
    /// Network packet-switch event and data
    /// </summary>
    public class BncsClientPktSerErrEventArgs : EventArgs
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BncsClientPktSerErrEventArgs() { }

        /// <summary>
        /// Constructor initializes the field data.
        /// </summary>
        public BncsClientPktSerErrEventArgs(uint reportedDriver, uint reportedWorkstation)
        {
            DriverNumber = reportedDriver;
            Workstation = reportedWorkstation;
        }

        /// <summary>
        /// The number of the redundant device that is reporting
        /// </summary>
        public uint DriverNumber { get; set; }
        /// <summary>
        /// The number of the workstation that is reporting
        /// </summary>
        public uint Workstation { get; set; }
    }

    /// <summary>
    /// BNCS client database change event and data
    /// </summary>
    public class BncsClientDatabaseChangeEventArgs : EventArgs
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BncsClientDatabaseChangeEventArgs() { }
        /// <summary>
        /// The number of the device that is reporting
        /// </summary>
        public uint DriverNumber { get; set; }
        /// <summary>
        /// The database of the device that is reporting
        /// </summary>
        public uint DatabaseNumber { get; set; }
        /// <summary>
        /// The index of the device that is reporting
        /// </summary>
        public uint DatabaseIndex { get; set; }
    }

    /// <summary>
    /// A network message with an unknown/verbatim content type. Primarily used for change-endpoint message parsing and filtering
    /// </summary>
    public class BncsVerbatimMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BncsVerbatimMessageEventArgs() { }
        /// <summary>
        /// Constructor setting the raw message of this instance
        /// </summary>
        /// <param name="message">The raw network message</param>
        public BncsVerbatimMessageEventArgs(string message)
        {
            NetworkMessage = message;
        }
        /// <summary>
        /// The raw network message
        /// </summary>
        public string NetworkMessage { get; set; }
    }

    /// <summary>
    /// This is a bncs client driver specific event parsed from the network packets
    /// </summary>
    public class BncsSpecificClientEventArgs : BncsVerbatimMessageEventArgs
    {
        public BncsSpecificClientEventArgs() { }
        /// <summary>
        /// The number of the device sending the message
        /// </summary>
        public uint DriverNumber { get; set; }
        /// <summary>
        /// The infotype (InfoType), index (InfoDriver) or output destination (Router) of the message
        /// </summary>
        public uint Index { get; set; }
        /// <summary>
        /// The property reported for this database change.
        /// </summary>
        public object Revertive { get; set; }
        /// <summary>
        /// The type of device (ID, GRD etc) reporting this event
        /// </summary>
        public HostedDriverType DriverType { get; set; }
    }

    /// <summary>
    /// Custom class for an StreamParser message reporting an infodriver message
    /// </summary>
    public class BncsInfoDriverClientRevertiveEventArgs : BncsSpecificClientEventArgs
    {
        public BncsInfoDriverClientRevertiveEventArgs()
        {
            // The subtype fixes DriverType at construction. Message is stored in the shared
            // Revertive object.
            DriverType = HostedDriverType.Id;
        }
        public string Message
        {
            // A null Revertive returns null. Any value that is not a string throws
            // InvalidCastException.
            get { return (string)Revertive; }
            set { Revertive = value; }
        }
    }
    /// <summary>
    /// Custom class for an StreamParser message reporting a router/remote message
    /// </summary>
    public class BncsRouterClientRevertiveEventArgs : BncsSpecificClientEventArgs
    {
        public BncsRouterClientRevertiveEventArgs()
        {
            DriverType = HostedDriverType.Grd;
        }
        /// <summary>
        /// Unboxing needs Revertive to hold an int. Null or any other type throws on get.
        /// </summary>
        public int Source { get { return (int)Revertive; } set { Revertive = value; } }
        public string SourceName { get; set; }
    }
    /// <summary>
    /// Custom class for an StreamParser message reporting a gpio message
    /// </summary>
    public class BncsGpiClientRevertiveEventArgs : BncsSpecificClientEventArgs
    {
        public BncsGpiClientRevertiveEventArgs()
        {
            DriverType = HostedDriverType.Gpid;
        }
        public bool Status
        {
            // Throws if Revertive is null or not a bool, for example before Status has been set.
            get { return (bool)Revertive; }
            set { Revertive = value; }
        }
    }

    /// <summary>
    /// Event arguments for a host driver directive made by an external client
    /// </summary>
    public class BncsDriverDirectiveEventArgs : EventArgs
    {
        public HostedDriverDirective ClientRequest { get; set; }
        public HostedDriverType TargetDriverType { get; set; }
        public uint DriverNumber { get; set; }
        public uint Index { get; set; }
        public uint StartIndex { get; set; }
        public object NewValue { get; set; }
        public string Mask { get; set; }
        public uint OriginatingWS { get; set; }
        /// <summary>
        /// Returns false for short or unrecognised input. Even then, e is always a new instance and
        /// may already have ClientRequest and TargetDriverType set, so callers should use it only
        /// when true is returned.
        /// </summary>
        public static bool TryParse(string message, out BncsDriverDirectiveEventArgs e)
        {
            e = new BncsDriverDirectiveEventArgs();
            // Input shorter than 10 characters is rejected before indexing, which guarantees
            // message[1] exists. A null message throws rather than returning false.
            if (message.Length < 10) return false;

            // The second character selects the directive. Only the poll forms also look at the
            // first character.
            switch (message[1])
            {
                case 'C':
                    e.ClientRequest = HostedDriverDirective.Change;
                    e.TargetDriverType = HostedDriverType.Grd;
                    var rtDevMatch = NativeMethods.MatchDevRC.Match(message);
                    if (!rtDevMatch.Success) return false;
                    // Convert throws on a captured value outside the UInt32 or Int32 range, so a
                    // successful match can still end in an exception instead of false. These calls
                    // use the current culture.
                    e.DriverNumber = Convert.ToUInt32(rtDevMatch.Groups[2].ToString());
                    // NewValue is a boxed int for a router change, a string for an infodriver
                    // write, and a bool for a GPI. Readers must cast accordingly.
                    e.NewValue = Convert.ToInt32(rtDevMatch.Groups[3].ToString());
                    e.Index = Convert.ToUInt32(rtDevMatch.Groups[4].ToString());
                    e.Mask = rtDevMatch.Groups[5].ToString();
                    e.OriginatingWS = Convert.ToUInt32(rtDevMatch.Groups[6].ToString());
                    return true;
                case 'W':
                    e.ClientRequest = HostedDriverDirective.Change;
                    e.TargetDriverType = HostedDriverType.Id;
                    var idDevMatch = NativeMethods.MatchDevIW.Match(message);
                    if (!idDevMatch.Success) return false;
                    e.DriverNumber = Convert.ToUInt32(idDevMatch.Groups[2].ToString());
                    e.NewValue = idDevMatch.Groups[3].ToString();
                    e.Index = Convert.ToUInt32(idDevMatch.Groups[4].ToString());
                    e.OriginatingWS = Convert.ToUInt32(idDevMatch.Groups[5].ToString());
                    return true;
                case 'S':
                    e.ClientRequest = HostedDriverDirective.Change;
                    e.TargetDriverType = HostedDriverType.Gpid;
                    var gpiMatch = NativeMethods.MatchDevGS.Match(message);
                    if (!gpiMatch.Success) return false;
                    e.DriverNumber = Convert.ToUInt32(gpiMatch.Groups[2].ToString());
                    // Only the exact text "0" means false. Any other captured text is true.
                    e.NewValue = gpiMatch.Groups[3].ToString() != "0";
                    e.Index = Convert.ToUInt32(gpiMatch.Groups[4].ToString());
                    e.OriginatingWS = Convert.ToUInt32(gpiMatch.Groups[5].ToString());
                    return true;
                case 'P':
                case 'Q':
                    // Example: a message starting "RQ" is a Query on a router, and "IP" is a
                    // Poll on an infodriver. Any other first character returns false before
                    // the regex runs.
                    e.ClientRequest = (message[1] == 'P') ?
                        HostedDriverDirective.Poll : HostedDriverDirective.Query;
                    switch (message[0])
                    {
                        case 'I':
                            e.TargetDriverType = HostedDriverType.Id;
                            break;
                        case 'G':
                            e.TargetDriverType = HostedDriverType.Gpid;
                            break;
                        case 'R':
                            e.TargetDriverType = HostedDriverType.Grd;
                            break;
                        default:
                            return false;
                    }
                    var PollMatch = NativeMethods.MatchDevPollQuery.Match(message);
                    if (!PollMatch.Success) return false;
                    e.DriverNumber = Convert.ToUInt32(PollMatch.Groups[2].ToString());
                    // Single and range polls share one regex. StartIndex comes from group 3 and
                    // Index from group 4.
                    e.StartIndex = Convert.ToUInt32(PollMatch.Groups[3].ToString());
                    e.Index = Convert.ToUInt32(PollMatch.Groups[4].ToString());
                    e.OriginatingWS = Convert.ToUInt32(PollMatch.Groups[5].ToString());
                    return true;
                default:
                    return false;
            }
        }

        public BncsDriverDirectiveEventArgs()
        { }
    }

    public class BNCSHostedDriverClientRequestEventArgs : EventArgs
    {
        public uint Index { get; set; }

        public object NewValue { get; set; }
        public uint OriginatingWS { get; set; }

        /// <summary>
        /// originatingWs defaults to 0 when the caller has no workstation to report.
        /// </summary>
        public BNCSHostedDriverClientRequestEventArgs(uint index, object newValue, uint originatingWs = 0)
        {
            Index = index;
            NewValue = newValue;
            OriginatingWS = originatingWs;
        }
    }
}
