using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Globalization;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using System.ComponentModel;

using GarlaTix.Collections;
using GarlaTix.Logging;

namespace GarlaTix.BNCS
{
    public class BNCSCsi : BNCSDevice
    {
        /*  PROPERTIES  */

        public static BNCSLimits Limits = new BNCSLimits();

        // workstation ID to use
        private uint wsId;
        public uint WorkstationID
        {
            get { return wsId; }
            set
            {
                wsId = value;
                OnPropertyChanged("WorkstationID");
            }
        }

        // Whether or not client mode has been enabled
        private bool registeredAsClient;
        public bool IsRegisteredAsClient
        {
            get { return registeredAsClient; }
            set
            {
                registeredAsClient = value;
                OnPropertyChanged("IsRegisteredAsClient");
            }
        }

        // Whether or not we are registered for packet serial number errors
        private bool registeredForPktErrs;
        public bool IsRegisteredForPktErrs
        {
            get { return registeredForPktErrs; }
            set
            {
                registeredForPktErrs = value;
                OnPropertyChanged("IsRegisteredForPktErrs");
            }
        }


        /*  PUBLIC EVENTS   */

        /// <summary>
        /// Fired when a server message is seen for one of the drivers we've registered for using RegisterAsClient
        /// YOU MUST CALL RegisterAsClient BEFORE THIS WILL RETURN ANYTHING!
        /// </summary>
        public event EventHandler<BncsClientTxRxNetMsgEventArgs> ClientTxRxMessageReceived;
        private void OnClientTxRxNetMsg(BncsClientTxRxNetMsgEventArgs e)
        {
            ClientTxRxMessageReceived?.Invoke(this, e);
        }
        /// <summary>
        /// Fired when a packet serial number error is detected by the BNCS host driver
        /// </summary>
        public event EventHandler<BncsClientPktSerErrEventArgs> ClientPacketSerialErrorDetected;
        private void OnClientPktSerErrEventArgs(BncsClientPktSerErrEventArgs e)
        {
            ClientPacketSerialErrorDetected?.Invoke(this, e);
        }

        /// <summary>
        /// This event is raised whenever we get an incoming message over the network, 
        /// regardless of client or driver mode. Useful for debugging BNCS drivers. 
        /// Only raised m the driver mode is CLIENT or DRIVER, not when the driver mode 
        /// is OFF or there are redundancy problems
        /// </summary>
        public event EventHandler<BncsVerbatimMessageEventArgs> VerbatimMessageReceived;
        private void OnVerbatimMessageReceived(BncsVerbatimMessageEventArgs e)
        {
            VerbatimMessageReceived?.Invoke(this, e);
        }


        /*  PUBLIC OBSERVABLES/COLLECTIONS   */
        public ObservableDictionary<uint, BNCSHostedDriver> hostedDrivers = new ObservableDictionary<uint, BNCSHostedDriver>();

        public ObservableDictionary<uint, BNCSClientRegistration> clientRegistrations = new ObservableDictionary<uint, BNCSClientRegistration>();


        /*  CONSTRUCTORS    */

        public BNCSCsi(string name)
        {
            Name = name;
            DeviceNumber = 0;
            DriverType = HostDriverType.Csi;
            logMsgGen.LogSubsection = name;

            IsRegisteredAsClient = false;
            IsRegisteredForPktErrs = false;

            // Log creation of the CSI instance
            LogMessage("Created new BNCS CSI '" + Name + "'", severity: LogDisplayEntrySeverity.IMPORTANT);

            /* This class creates a thread to handle incoming messages from the BNCS driver, this is done through a Message Queue maintained by the OS
             * this message queue requires a dedicated thread to monitor and pop off messages, because we are using a .NET window for this we must run this on a seperate thread
             * this seperate thread maintains it's own message queue to process the received messages to their windows
             * we don't want our program to be deadlocked trying to process windows messages *AND* run the rest of the program so we create a new thread to 
             * handle this like so */

            windowThread = new Thread(ListenerThread);
            // Thread name and start happen together under a lock on the thread object.
            lock (windowThread)
            {  // Run the thread and name it
                windowThread.Name = "BNCS message listener window for " + Name;
                windowThread.Start();
            }

            // wait for the message window thread to be ready to receive messages - signal comes in via the message listener method below
            semaphore.WaitOne(); // can leave the semaphore open since we only have one window to create
        }


        /*  CLASS METHODS   */

        /// <summary>
        /// Retrieve meaningful limits for CSI instance
        /// </summary>
        public static void GetLimits()
        {
            void Log(string message)
            {
                Logger.LogMessage( new LogDisplayEntry() { Message = message, LogSeverity = LogDisplayEntrySeverity.MUNDANE, LogLevel = 5, LogCategory = "Limits", LogSubsection = "CSI/System" } );
            }
            
            // retrieve csi handle from dll
            int csiHandle = NativeMethods.GetCSIHandleFromDLL();
            // Each limit is overwritten only by a positive answer; zero or negative replies keep
            // the default for that field.
            if ( csiHandle > 0 )
            {
                Log(string.Format("CSI handle from DLL is {0}, querying for limits..", csiHandle));
                // Send message to enquire about how many devices this CSI instance has defined in CSI.ini
                int result = NativeMethods.SendMessage(csiHandle, 49245, 0, 0);
                if (result > 0)
                {
                    Limits.MaxDevices = (uint)result;
                }
                // same for number of DB files
                result = NativeMethods.SendMessage(csiHandle, 49243, 0, 0);
                if (result > 0)
                {
                    Limits.MaxDatabases = (uint)result;
                }
                // and number of sources
                result = NativeMethods.SendMessage(csiHandle, 49234, 0, 0);
                if (result > 0)
                {
                    Limits.MaxSources = (uint)result;
                }
                // and number of source names
                result = NativeMethods.SendMessage(csiHandle, 49235, 0, 0);
                if (result > 0)
                {
                    Limits.MaxSourceNames = (uint)result;
                }
                // and number of destinations
                result = NativeMethods.SendMessage(csiHandle, 49233, 0, 0);
                if (result > 0)
                {
                    Limits.MaxDestinations = (uint)result;
                }
                // and number of destination names
                result = NativeMethods.SendMessage(csiHandle, 49236, 0, 0);
                if (result > 0)
                {
                    Limits.MaxDestinationNames = (uint)result;
                }

                // IsDefault becomes false whenever a handle was obtained, even if some individual
                // queries returned no value.
                Limits.IsDefault = false;
            }
            else
            {
                Log("Unable to get CSI handle from DLL, using default limits");
            }

            Log(string.Format("MaxDevices: {0}", Limits.MaxDevices));
            Log(string.Format("MaxDatabases: {0}", Limits.MaxDatabases));
            Log(string.Format("MaxSources: {0}", Limits.MaxSources));
            Log(string.Format("MaxSourceNames: {0}", Limits.MaxSourceNames));
            Log(string.Format("MaxDestinations: {0}", Limits.MaxDestinations));
            Log(string.Format("MaxDestinationNames: {0}", Limits.MaxDestinationNames));
        }

        /// <summary>
        /// Retrieve the name of an entry in the database
        /// </summary>
        /// <param name="device">device ID of the driver to retrieve from</param>
        /// <param name="databaseNum">the database number to use</param>
        /// <param name="index">the index within the database to read</param>
        /// <returns>the string value of this database entry, or null if failed</returns>
        public string GetDBName(uint device, uint databaseNum, uint index)
        {
            // validate
            if (WeAreNotConnected())
            {
                this.NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if (databaseNum > Limits.MaxDatabases)
            {
                throw new ArgumentOutOfRangeException("databaseNum");
            }
            if ((index < 1) | (index > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("index");
            }

            // The same 255-byte block carries the request fields and receives the returned name,
            // which is read back as an ANSI string.
            IntPtr structure = Marshal.AllocHGlobal(255); string response = null;
            Marshal.WriteInt32(structure, (int)device);             //  &device     = Device Number to poll
            Marshal.WriteInt32(structure, 2, (int)databaseNum);     //  &database   = database number to poll
            Marshal.WriteInt32(structure, 4, (int)index);           //  &index      = database entry number to poll (>= 1)

            try
            {
                NativeMethods.BNCS32TxMessage(this.WindowHandle, 2164, 0, structure, 1, 255);
                response = Marshal.PtrToStringAnsi(structure);
            }
            catch (Exception ex)
            {
                throw new BncsCommunicationException(ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(structure);
            }

            this.NetworkStatus.MessagesTx++;
            return response;
        }

        /// <summary>
        /// Find the position of a particular entry in a database
        /// </summary>
        /// <param name="device">device ID of the driver to retrieve from</param>
        /// <param name="databaseNum">the database number to use (0-9)</param>
        /// <param name="entry">the database entry to search for</param>
        /// <returns>the database index of this entry >= 1, or 0 if not found</returns>
        public int GetDBIndex(int device, int databaseNum, string entry)
        {
            // validate
            if (WeAreNotConnected())
            {
                this.NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if (databaseNum > Limits.MaxDatabases)
            {
                throw new ArgumentOutOfRangeException("databaseNum");
            }

            if (entry.Length > 255)
            {
                entry = entry.Substring(0, 255);
            }
            IntPtr theString = Marshal.StringToHGlobalAnsi(entry);
            
            if (databaseNum == 1)
            {
                // Database 1 is selected by bit 15 of the device argument rather than by a
                // separate parameter. Any other databaseNum leaves the device value unchanged.
                device |= 32768; // set bit 15 to indicate database 1 mode
            }

            int result;

            try
            {
                result = NativeMethods.BNCS32TxMessage(this.WindowHandle, 2165, device, theString, 1, 33);
            }
            catch (Exception ex)
            {
                throw new BncsCommunicationException(ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(theString);
            }

            this.NetworkStatus.MessagesTx++;
            return result;
        }

        /// <summary>
        /// Modify the name of a database entry on a router driver.
        /// </summary>
        /// <param name="device">device number to modify</param>
        /// <param name="database">database number 0-9</param>
        /// <param name="index">index 1-999 of entry to update</param>
        /// <param name="name">new name of the entry</param>
        /// <param name="dumpTallyTable">'NetC style' immediate database update</param>
        public void RouterModify(uint device, uint database, uint index, string name, bool dumpTallyTable)
        {
            // validate
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if ((database > Limits.MaxDatabases))
            {
                throw new ArgumentOutOfRangeException("database");
            }
            if ((index < 1) | (index > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("index");
            }

            StringBuilder messageString = new StringBuilder();
            // A null name is sent as an empty quoted name. Example message: "RM 3 0 12 'Cam 1' 1
            // 7". The same text goes to the router driver and to the CSI.
            if (name == null) { name = ""; }

            messageString.Append("RM ");
            messageString.Append(device.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(database.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(index.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" '");
            messageString.Append(name);
            messageString.Append("' ");
            messageString.Append(dumpTallyTable ? "1" : "0");
            messageString.Append(" ");
            messageString.Append(this.WorkstationID.ToString(CultureInfo.InvariantCulture));

            sendClientMessage(HostDriverType.Grd, device, messageString.ToString(), true);
            sendClientMessage(HostDriverType.Csi, 0, messageString.ToString(), true);
        }

        /// <summary>
        /// Retrieve information about a particular BNCS device
        /// </summary>
        /// <param name="DeviceID">Device ID to retrieve</param>
        /// <returns>Parsed structure with all device information, or zero'd structure if this driver is not available</returns>
        public CsiDeviceStatus GetDeviceStatus(uint DeviceID)
        {
            // validate
            if ((DeviceID < 1) | (DeviceID > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("DeviceID");
            }

            CsiDeviceStatus driverInfo = new CsiDeviceStatus();

            // get a pointer to the structure of datastructure length
            IntPtr structure = Marshal.AllocHGlobal(64);

            try
            {
                // send message
                int result = NativeMethods.BNCS32TxMessage(this.WindowHandle, 2041, (int)DeviceID, structure, 1, 64);

                // modify structure as per parameters required for return value
                if (result == 1)
                {
                    // convert pointer to our result into a string
                    string stringResult = Marshal.PtrToStringAnsi(structure);
                    this.LogMessage("BBC_GETDEVPROPERTIES Result: " + stringResult, 5);

                    // parse the result string using the prepared regex
                    Match matchResult = NativeMethods.MatchDevStatus.Match(stringResult);

                    // if we've got a match then all is good, if not then it's a garbled/unexpected message
                    // so we throw an exception..
                    if (matchResult.Success)
                    {
                        driverInfo.PropertyString = stringResult;
                        driverInfo.DeviceID = Convert.ToUInt32(matchResult.Groups[1].Value);
                        driverInfo.Version = (CsiIniFileVersion)Enum.Parse(typeof(CsiIniFileVersion), matchResult.Groups[2].Value);
                        driverInfo.Type = (CsiIniFileType)Enum.Parse(typeof(CsiIniFileType), matchResult.Groups[3].Value);
                        driverInfo.DatabaseSize0 = Convert.ToUInt32(matchResult.Groups[4].Value);
                        driverInfo.DatabaseSize1 = Convert.ToUInt32(matchResult.Groups[5].Value);

                        // parse the "has database file" bits within the group
                        if (matchResult.Groups[6] != null)
                        {
                            if (matchResult.Groups[6].Value.Contains("0")) { driverInfo.DatabaseDefined0 = true; }
                            if (matchResult.Groups[6].Value.Contains("1")) { driverInfo.DatabaseDefined1 = true; }
                            if (matchResult.Groups[6].Value.Contains("2")) { driverInfo.DatabaseDefined2 = true; }
                            if (matchResult.Groups[6].Value.Contains("3")) { driverInfo.DatabaseDefined3 = true; }
                            if (matchResult.Groups[6].Value.Contains("4")) { driverInfo.DatabaseDefined4 = true; }
                            if (matchResult.Groups[6].Value.Contains("5")) { driverInfo.DatabaseDefined5 = true; }
                            if (matchResult.Groups[6].Value.Contains("6")) { driverInfo.DatabaseDefined6 = true; }
                            if (matchResult.Groups[6].Value.Contains("7")) { driverInfo.DatabaseDefined7 = true; }
                            if (matchResult.Groups[6].Value.Contains("8")) { driverInfo.DatabaseDefined8 = true; }
                            if (matchResult.Groups[6].Value.Contains("9")) { driverInfo.DatabaseDefined9 = true; }
                        }

                        // yield the result
                        return driverInfo;
                    }
                    else
                    {
                        throw new BncsCommunicationException("Could not parse BBC_GETDEVPROPERTIES result");
                    }
                }
                else
                {
                    throw new BncsCommunicationException("No result returned from BBC_GETDEVPROPERTIES (does CSI have the right DEV_INI files?)");
                }
            }
            catch (Exception ex)
            {
                throw new BncsCommunicationException(ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(structure);
            }
        }


        // Networking Methods For Client Mode

        /// <summary>
        /// Register with the CSI driver as a client ('client mode')
        /// Warning: once this is called you will *IMMEDIATELY* start to receive router updates (e.g. tallies) for any subscribed indices
        /// from the BNCS for any driver you have called 'AddClientRegistration' for. Changes are provided using TxRxDevChange.
        /// This method must be called before the other client methods will work
        /// </summary>
        public void RegisterAsClient()
        {
            if (this.IsRegisteredAsClient == true)
            {
                throw new InvalidOperationException("CSI already registered as a client");
            }

            if (WeAreNotConnected())
            {
                this.NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }

            // The value 4 in lParam registers this window as a client; UnregisterAsClient sends 2.
            NativeMethods.SendMessage(this.WindowHandle, 2054, this.LocalHandle, 4);
            this.NetworkStatus.MessagesTx++;
            IsRegisteredAsClient = true;

            LogMessage("Registered with CSI as a client", severity: LogDisplayEntrySeverity.IMPORTANT);
        }

        /// <summary>
        /// Un-Registers with the CSI driver as a client ('client mode')
        /// This means we are no longer interested in updates from the BNCS
        /// for any driver we have called 'AddClientRegistration' for
        /// UnregisterForDevice and related calls will have no effect.
        /// </summary>
        public void UnregisterAsClient()
        {
            if (this.IsRegisteredAsClient == false)
            {
                throw new InvalidOperationException("CSI not registered as a client");
            }

            if (WeAreNotConnected())
            {
                this.NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }

            NativeMethods.SendMessage(this.WindowHandle, 2054, this.LocalHandle, 2);
            this.NetworkStatus.MessagesTx++;
            IsRegisteredAsClient = false;

            LogMessage("Unregistered with CSI as a client", severity: LogDisplayEntrySeverity.IMPORTANT);
        }

        /// <summary>
        /// Registers to receive router updates for the provided index range.
        /// You must first have called RegisterAsClient before calling this method.
        /// Warning: once you have registered you will *IMMEDIATELY* start to receive 
        /// router updates (e.g. tallies) for any indices from the BNCS for the device
        /// you have subscribed to.
        /// </summary>
        /// <param name="device">device to subscribe to</param>
        /// <param name="startIndex">start index to subscribe to</param>
        /// <param name="endIndex">end index to subscribe to (must be greater than the start index)</param>
        /// <param name="add">add or overwrite registration</param>
        /// <returns>nothing, or throws an exception on error</returns>
        private void RegisterForDevice(uint device, uint startIndex, uint endIndex, bool add)
        {
            // validate
            if (this.IsRegisteredAsClient == false)
            {
                throw new InvalidOperationException("CSI not registered as a client");
            }
            if (WeAreNotConnected())
            {
                this.NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if (startIndex > endIndex)
            {
                throw new ArgumentOutOfRangeException("startIndex", "Start index is greater than the EndIndex");
            }
            if ((startIndex < 1) | (startIndex > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }
            if ((endIndex < 1) | (endIndex > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("endIndex");
            }

            // Build the message
            uint deviceWithAdd = device;
            if (add == true)
            {
                // Bit 15 on the device word asks the host driver to add this range to the existing
                // registration instead of replacing it. Example: device 12 with add becomes 32780.
                // The value is written as a 16-bit short below.
                deviceWithAdd = deviceWithAdd | 32768u;
            }
            IntPtr indexRange = Marshal.AllocHGlobal(sizeof(short) * 3);
            Marshal.WriteInt16(indexRange, 0, (short)(deviceWithAdd));
            Marshal.WriteInt16(indexRange, 2, (short)(startIndex));
            Marshal.WriteInt16(indexRange, 4, (short)(endIndex));

            this.NetworkStatus.MessagesTx++;
            if (add == true)
            {
                LogMessage("Adding to registration for revertives from device " + device.ToString(CultureInfo.InvariantCulture) + ", index " + startIndex.ToString(CultureInfo.InvariantCulture) + " to " + endIndex.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                LogMessage("Registering for revertives from device " + device.ToString(CultureInfo.InvariantCulture) + ", index " + startIndex.ToString(CultureInfo.InvariantCulture) + " to " + endIndex.ToString(CultureInfo.InvariantCulture));
            }

            try
            {
                NativeMethods.BNCS32TxMessage(this.WindowHandle, 2274, this.LocalHandle, indexRange, 1, 6);
            }
            catch (Exception ex)
            {
                throw new BncsCommunicationException(ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(indexRange);
            }
        }

        /// <summary>
        /// Indicates to the CSI host driver that we are no longer interested in receiving
        /// router updates (e.g. tallies) for the given index range, for the provided
        /// device number
        /// </summary>
        /// <param name="device">device to subscribe to</param>
        /// <param name="startIndex">start index to subscribe to</param>
        /// <param name="endIndex">end index to subscribe to (same as start index if one index only)</param>
        private void UnregisterForDevice(uint device, uint startIndex, uint endIndex)
        {
            // validate
            if (this.IsRegisteredAsClient == false)
            {
                throw new InvalidOperationException("CSI not registered as a client");
            }
            if (WeAreNotConnected())
            {
                this.NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if (startIndex > endIndex)
            {
                throw new ArgumentOutOfRangeException("startIndex", "Start index is greater than the EndIndex");
            }
            if ((startIndex < 1) | (startIndex > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }
            if ((endIndex < 1) | (endIndex > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("endIndex");
            }

            // Build the message
            IntPtr indexRange = Marshal.AllocHGlobal(sizeof(short) * 3);
            Marshal.WriteInt16(indexRange, 0, (short)device);
            Marshal.WriteInt16(indexRange, 2, (short)startIndex);
            Marshal.WriteInt16(indexRange, 4, (short)endIndex);

            this.NetworkStatus.MessagesTx++;
            LogMessage("Unregistering for revertives from device " + device.ToString(CultureInfo.InvariantCulture) + ", index " + startIndex.ToString(CultureInfo.InvariantCulture) + " to " + endIndex.ToString(CultureInfo.InvariantCulture));

            try
            {
                NativeMethods.BNCS32TxMessage(this.WindowHandle, 2276, this.LocalHandle, indexRange, 1, 6);
            }
            catch (Exception ex)
            {
                throw new BncsCommunicationException(ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(indexRange);
            }
        }

        /// <summary>
        /// Indicates to the CSI host driver that we are no longer interested in receiving
        /// router updates (e.g. tallies) for any index of the provided device
        /// </summary>
        /// <param name="device">device to unsubscribe from</param>
        /// <returns>nothing, or throws an exception on error</returns>
        private void UnregisterForDeviceEntirely(uint device)
        {
            // validate
            if (this.IsRegisteredAsClient == false)
            {
                throw new InvalidOperationException("CSI not registered as a client");
            }
            if (WeAreNotConnected())
            {
                this.NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }

            // done
            this.NetworkStatus.MessagesTx++;
            LogMessage("Unregistering for revertives from device " + device.ToString(CultureInfo.InvariantCulture));
            try
            {
                NativeMethods.SendMessage(this.WindowHandle, 2275, this.LocalHandle, (int)device);
            }
            catch (Exception ex)
            {
                throw new BncsCommunicationException(ex.Message);
            }
        }

        /// <summary>
        /// Registers to receive router updates for the provided index range for the given
        /// driver type and driver number
        /// All required registration and un-registration logic is handled by this method
        /// </summary>
        /// <param name="device">set of subscribed indices on this driver</param>
        /// <param name="startIndex"></param>
        /// <param name="endIndex"></param>
        /// <returns>BNCSClientRegistration structure of details of subscribed 'channels', or null if none</returns>
        /// <returns>bool true if we've adding to an existing registration, and false if it's a new registration</returns>
        public ValueTuple<BNCSClientRegistration, bool> AddClientRegistration(uint device, uint startIndex, uint endIndex)
        {
            // validate inputs
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if (startIndex > endIndex)
            {
                throw new ArgumentOutOfRangeException("startIndex", "Start index is greater than the EndIndex");
            }
            if ((startIndex < 1) | (startIndex > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }
            if ((endIndex < 1) | (endIndex > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("endIndex");
            }

            bool addTo = false;
            List<uint> subscribedIndices = new List<uint>();
            this.LogMessage(string.Format("Client registration request for driver {0}, indices {1} to {2}", device, startIndex, endIndex));

            // if there is an existing registration for this device, re-process
            BNCSClientRegistration clientRegistration;
            if (this.clientRegistrations.ContainsKey(device))
            {
                addTo = true;
                clientRegistration = this.clientRegistrations[device];
                this.LogMessage(string.Format("Already registered with driver {0} - will add to this", clientRegistration.ToString()));
                // turn these ranges into a full list of destination numbers subscribed to
                foreach (BNCSClientRegistrationRange subscribed in clientRegistration.SlotRanges)
                {
                    // The stored ranges are expanded into single indices so that overlaps can be
                    // merged. Ranges 1-3 and 5-5 become 1, 2, 3, 5.
                    for (uint i = subscribed.StartIndex; i <= subscribed.EndIndex; i++)
                    {
                        subscribedIndices.Add(i);
                    }
                }
            }
            else
            {
                clientRegistration = new BNCSClientRegistration(device);
            }

            // now append the new range to the list of existing destination numbers
            for (uint i = startIndex; i <= endIndex; i++)
            {
                // Contains keeps the merged list free of duplicates when the new range overlaps
                // existing ones.
                if (subscribedIndices.Contains(i) == false)
                {
                    subscribedIndices.Add(i);
                }
            }

            // handle host driver client mode for csi-type commands
            if (this.IsRegisteredAsClient == false)
            {
                // Registration as a client happens on demand, so callers do not have to call
                // RegisterAsClient first.
                this.LogMessage("Looks like we need to register with CSI as a client..");
                this.RegisterAsClient();
            }

            // update the registration range with the Bncs CSI driver, adding to any existing range,
            // doing this *before* updating the list of subscribed indices in case it generates any
            // revertives
            this.RegisterForDevice(device, startIndex, endIndex, addTo);
            if (addTo == true)
            {
                // The existing entry is taken out here and added back below with the merged index
                // list, so the dictionary ends up with exactly one entry per device.
                clientRegistrations.Remove(device);
            }

            // update our internal list of subscribed indices and save this change
            clientRegistration.UpdateRegistrations(subscribedIndices);
            clientRegistrations.Add(device, clientRegistration);

            this.LogMessage("Client registration completed!");

            // inform consumer
            return (clientRegistration, addTo);
        }

        /// <summary>
        /// Stops receiving router updates for the provided index range for the given
        /// driver number
        /// All required registration and un-registration logic is handled by this method
        /// </summary>
        /// <param name="device">set of subscribed indices on this driver</param>
        public void RemoveClientRegistration(uint device, uint startIndex, uint endIndex)
        {
            // validate inputs
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if (startIndex > endIndex)
            {
                throw new ArgumentOutOfRangeException("startIndex", "Start index is greater than the EndIndex");
            }
            if ((startIndex < 1) | (startIndex > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }
            if ((endIndex < 1) | (endIndex > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("endIndex");
            }

            List<uint> subscribedIndices = new List<uint>();
            this.LogMessage(string.Format("Client de-registration request for driver {0}, indices {1} to {2}", device, startIndex, endIndex));

            BNCSClientRegistration clientRegistration;
            if (this.clientRegistrations.ContainsKey(device))
            {
                clientRegistration = this.clientRegistrations[device];
                this.LogMessage(string.Format("Currently registered with driver {0}", clientRegistration.ToString()));
                // turn these ranges into a full list of destination numbers subscribed to
                foreach (BNCSClientRegistrationRange subscribed in clientRegistration.SlotRanges)
                {
                    for (uint i = subscribed.StartIndex; i <= subscribed.EndIndex; i++)
                    {
                        subscribedIndices.Add(i);
                    }
                }
            }
            else
            {
                this.LogMessage(string.Format("Driver {0} is not currently registered", device), severity: LogDisplayEntrySeverity.WARNING);
                // Removal for an unknown device is logged and ignored; no message is sent to the
                // host driver.
                return;
            }

            // now remove the range to the list of existing destination numbers
            for (uint i = startIndex; i <= endIndex; i++)
            {
                if (subscribedIndices.Contains(i) == true)
                {
                    subscribedIndices.Remove(i);
                }
            }

            // handle host driver client mode for csi-type commands
            this.UnregisterForDevice(device, startIndex, endIndex);
            clientRegistrations.Remove(device);

            // update our internal list of subscribed indices and save this change          
            clientRegistration.UpdateRegistrations(subscribedIndices);
            // When the removed range covers every subscribed index, the device is left out of
            // clientRegistrations entirely.
            if (subscribedIndices.Count > 0)
            {
                clientRegistrations.Add(device, clientRegistration);
            }

            this.LogMessage("Client de-registration completed!");
        }

        /// <summary>
        /// Stops receiving router updates for all indices of the given driver number
        /// All required registration and un-registration logic is handled by this method
        /// </summary>
        /// <param name="driver">driver number to un-subscribe from</param>
        public void RemoveClientRegistration(uint driver)
        {
            // validate inputs
            if ((driver < 1) | (driver > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("driver");
            }

            this.LogMessage(string.Format("Client de-registration request for driver {0}, all indices", driver));

            if (this.clientRegistrations.ContainsKey(driver))
            {
                BNCSClientRegistration clientRegistration = this.clientRegistrations[driver];
                // Removing a whole device is refused while anything still listens for its
                // revertives. Callers must detach their handlers first.
                if (clientRegistration.GetRevertiveReceivedHandlerCount() > 0)
                {
                    throw new InvalidOperationException("There are still subscribers to the RevertiveReceived event");
                }
                this.LogMessage(string.Format("Currently registered with driver {0}", clientRegistration.ToString()));
            }
            else
            {
                this.LogMessage(string.Format("Driver {0} is not currently registered", driver), severity: LogDisplayEntrySeverity.WARNING);
                return;
            }

            // handle host driver client mode for csi-type commands
            this.UnregisterForDeviceEntirely(driver);
            clientRegistrations.Remove(driver);

            this.LogMessage("Client de-registration completed!");
        }

        /// <summary>
        /// Registers to receive packet serial number errors
        /// This is a wholly distinct mechanism to normal client mode, and is required
        /// for driver/driver redundancy switch mode
        /// </summary>
        public void RegisterForPacketErrors()
        {
            if (this.IsRegisteredAsClient == false)
            {
                throw new InvalidOperationException("CSI not registered as a client");
            }

            if (IsRegisteredForPktErrs == true)
            {
                throw new InvalidOperationException("CSI already registered for packet errors");
            }

            if (WeAreNotConnected())
            {
                this.NetworkStatus.Errors++;
                // Registration for packet errors needs client mode first and cannot be repeated
                // without unregistering.
                throw new BncsNotConnectedException();
            }

            this.NetworkStatus.MessagesTx++;
            LogMessage("Registering for CSI Packet Error Notification");

            try
            {
                NativeMethods.SendMessage(this.WindowHandle, 49222, this.LocalHandle, 0);
                // The flag is set only after SendMessage returns without throwing.
                IsRegisteredForPktErrs = true;
            }
            catch (Exception ex)
            {
                throw new BncsCommunicationException(ex.Message);
            }
        }

        /// <summary>
        /// Un-Registers to receive packet serial number errors
        /// This is a wholly distinct mechanism to normal client mode, and is required
        /// for driver/driver redundancy switch mode
        /// </summary>
        public void UnRegisterForPacketErrors()
        {
            if (this.IsRegisteredAsClient == false)
            {
                throw new InvalidOperationException("CSI not registered as a client");
            }

            if (IsRegisteredForPktErrs == false)
            {
                throw new InvalidOperationException("CSI not registered for packet errors");
            }

            if (WeAreNotConnected())
            {
                this.NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }

            this.NetworkStatus.MessagesTx++;
            LogMessage("Unregistering for CSI Packet Error Notification");

            try
            {
                NativeMethods.SendMessage(this.WindowHandle, 49223, this.LocalHandle, 0);
                IsRegisteredForPktErrs = false;
            }
            catch (Exception ex)
            {
                throw new BncsCommunicationException(ex.Message);
            }
        }

        /// <summary>
        /// Sends a client message to a BNCS unit
        /// Used internally to handle client requests
        /// </summary>
        /// <param name="driverType"></param>
        /// <param name="driverNumber"></param>
        /// <param name="networkMessage"></param>
        private void sendClientMessage(HostDriverType driverType, string networkMessage, bool writeNow)
        {
            sendClientMessage(driverType, 0, networkMessage, writeNow);
        }
        private void sendClientMessage(HostDriverType driverType, uint driverNumber, string networkMessage, bool writeNow)
        {
            // validate
            if (this.IsRegisteredAsClient == false)
            {
                throw new InvalidOperationException("CSI not registered as a client");
            }

            if (WeAreNotConnected())
            {
                this.NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }

            // Driver number 0 is allowed here because CSI messages are sent with number 0.
            if (driverNumber > Limits.MaxDevices)
            {
                throw new ArgumentOutOfRangeException("driverNumber");
            }

            int wParamVal;

            if (writeNow == true)
            {
                // Bit 15 of wParam is the 'write now' flag. For info, router and GPI messages the
                // driver number is ORed into the low bits, so device 7 with writeNow gives 0x8007.
                // CSI and REV messages carry only the flag.
                wParamVal = 0x8000;
            }
            else
            {
                wParamVal = 0;
            }

            int msgType;
            switch (driverType)
            {
                case HostDriverType.Id:
                    msgType = 2144;
                    wParamVal |= (int)driverNumber;
                    LogMessage("Sending '" + networkMessage + "' to CSI via TXINFONETMSG for device " + driverNumber.ToString("000"), 6);
                    break;
                case HostDriverType.Grd:
                    msgType = 2124;
                    wParamVal |= (int)driverNumber;
                    LogMessage("Sending '" + networkMessage + "' to CSI via TXRTRNETMSG for device " + driverNumber.ToString("000"), 6);
                    break;
                case HostDriverType.Gpid:
                    msgType = 2134;
                    wParamVal |= (int)driverNumber;
                    LogMessage("Sending '" + networkMessage + "' to CSI via TXGPINETMSG for device " + driverNumber.ToString("000"), 6);
                    break;
                case HostDriverType.Csi:
                    msgType = 2159;
                    LogMessage("Sending '" + networkMessage + "' to CSI via TXCSINETMSG for device " + driverNumber.ToString("000"), 6);
                    break;
                case HostDriverType.Rev:
                    msgType = 2160;
                    LogMessage("Sending '" + networkMessage + "' to CSI via TXREVPACKET for device " + driverNumber.ToString("000"), 6);
                    break;
                default:
                    throw new BncsWrongDriverTypeException("Can not send client message to driver type " + driverType.ToString());
            }

            this.NetworkStatus.MessagesTx++;
            // The text is cut to 255 characters and the length passed below counts the terminating
            // null. A 300-character message is sent as 255 characters in a 256-byte block.
            if (networkMessage.Length > 255)
            {
                // Truncation keeps the message within 255 characters.
                networkMessage = networkMessage.Substring(0, 255);
            }
            IntPtr messageIntPtr = Marshal.StringToHGlobalAnsi(networkMessage);

            try
            {
                // The length argument is networkMessage.Length + 1 so the null terminator added by
                // StringToHGlobalAnsi is included.
                NativeMethods.BNCS32TxMessage(this.WindowHandle, msgType, wParamVal, messageIntPtr, 1, networkMessage.Length + 1);
            }
            catch (Exception ex)
            {
                throw new BncsCommunicationException(ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(messageIntPtr);
            }
        }

        /// <summary>
        /// Write a message to the info driver (e.g. a ProMinent). Useful when debugging the CSI driver to see if it's actually got ProMinent writing capability.
        /// </summary>
        /// <param name="device">device number to use</param>
        /// <param name="slot">index 1-999 of entry to update</param>
        /// <param name="message">message string to write</param>
        /// <returns>nothing</returns>
        public void InfoWrite(uint device, uint slot, string message)
        {
            // validate
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if ((slot < 1) | (slot > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("slot");
            }
            if (message == null)
            {
                message = string.Empty;
            }
            else if (message.Length > 255) // limit for BNCS protocol - may need to reduce if we have other issues with CSI driver
            {
                message = message.Substring(0, 255);
            }

            StringBuilder messageString = new StringBuilder();

            messageString.Append("IW ");
            messageString.Append(device.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" '");
            messageString.Append(message);
            messageString.Append("' ");
            messageString.Append(slot.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(this.WorkstationID.ToString(CultureInfo.InvariantCulture));

            sendClientMessage(HostDriverType.Id, device, messageString.ToString(), true);
        }

        /// <summary>
        /// Sends a client message requesting the BNCS to send router tallies for 
        /// the *entire* range specified in this message
        /// </summary>
        /// <param name="device">device number to use</param>
        /// <param name="start">start destination number</param>
        /// <param name="end">end destination number</param>
        /// <returns>not applicable</returns>
        public void InfoPoll(uint device, uint start, uint end)
        {
            // validate
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if ((start < 1) | (start > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("start");
            }
            if ((end < 1) | (end > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("end");
            }
            if (start > end)
            {
                throw new ArgumentOutOfRangeException("start", "Starting slot number is greater than the end slot number");
            }

            StringBuilder messageString = new StringBuilder();

            messageString.Append("IP ");
            messageString.Append(device.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(start.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(end.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(this.WorkstationID.ToString(CultureInfo.InvariantCulture));

            sendClientMessage(HostDriverType.Id, device, messageString.ToString(), true);
        }

        /// <summary>
        /// Sends a client message requesting the BNCS to send router tallies for 
        /// the any index in the range specified in this message that has changed
        /// since the last time it was sent to us (a non-forced polling)
        /// </summary>
        /// <param name="device">device number to use</param>
        /// <param name="start">start destination number</param>
        /// <param name="end">end destination number</param>
        /// <returns>not applicable</returns>
        public void InfoQuery(uint device, uint start, uint end)
        {
            // validate
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if ((start < 1) | (start > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("start");
            }
            if ((end < 1) | (end > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("end");
            }
            if (start > end)
            {
                throw new ArgumentOutOfRangeException("start", "Starting slot number is greater than the end slot number");
            }

            StringBuilder messageString = new StringBuilder();

            messageString.Append("IQ ");
            messageString.Append(device.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(start.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(end.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(this.WorkstationID.ToString(CultureInfo.InvariantCulture));

            sendClientMessage(HostDriverType.Id, device, messageString.ToString(), true);
        }

        /// <summary>
        /// Lock a given destination to the current source
        /// </summary>
        /// <param name="device">device number to use</param>
        /// <param name="start">start destination</param>
        /// <param name="end">end destination</param>
        /// <param name="locked">true to lock, false to unlock</param>
        public void InfoLock(uint device, uint start, uint end, bool locked)
        {
            // validate
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if ((start < 1) | (start > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("start");
            }
            if ((end < 1) | (end > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("end");
            }
            if (start > end)
            {
                throw new ArgumentOutOfRangeException("start", "Starting slot number is greater than the end slot number");
            }

            StringBuilder messageString = new StringBuilder();

            messageString.Append("IL ");
            messageString.Append(device.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(start.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(end.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(locked ? "1" : "0");
            messageString.Append(" ");
            messageString.Append(this.WorkstationID.ToString(CultureInfo.InvariantCulture));

            sendClientMessage(HostDriverType.Id, device, messageString.ToString(), true);
        }

        /// <summary>
        /// Write a router crosspoint ('snap via network'). Useful when debugging the CSI driver to see if it's actually got routing capability.
        /// '0' is an acceptable source ID for the 'Take 1' button routers, and will disconnect any connections.
        /// </summary>
        /// <param name="device">device number to modify</param>
        /// <param name="source">source number</param>
        /// <param name="destination">destination number</param>
        public void RouterCrosspoint(uint device, uint source, uint destination, string mask)
        {
            // validate
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            // Source 0 passes this check, so it can be sent to routers that treat it as a
            // disconnect.
            if (source > Limits.MaxSources) // '0' special case for ignoring sources
            {
                throw new ArgumentOutOfRangeException("source");
            }
            if ((destination < 1) | (destination > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("destination");
            }

            StringBuilder messageString = new StringBuilder();
            if (mask == null)
            {
                // With no mask the crosspoint is sent with "---". Example: "RC 3 10 20 ',---' 7".
                mask = "---";
            }

            messageString.Append("RC ");
            messageString.Append(device.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(source.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(destination.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ',");
            messageString.Append(mask);
            messageString.Append("' ");
            messageString.Append(this.WorkstationID.ToString(CultureInfo.InvariantCulture));

            sendClientMessage(HostDriverType.Grd, device, messageString.ToString(), true);
        }
        public void RouterCrosspoint(uint device, uint source, uint destination)
        {
            RouterCrosspoint(device, source, destination, null);
        }

        /// <summary>
        /// Sends a client message requesting the BNCS to send router tallies for 
        /// the *entire* range specified in this message
        /// </summary>
        /// <param name="device">router number to use</param>
        /// <param name="start">start destination number</param>
        /// <param name="end">end destination number</param>
        /// <returns>not applicable</returns>
        public void RouterPoll(uint device, uint start, uint end)
        {
            // validate
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if ((start < 1) | (start > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("start");
            }
            if ((end < 1) | (end > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("end");
            }
            if (start > end)
            {
                throw new ArgumentOutOfRangeException("start", "Starting destination is greater than the ending destination");
            }

            StringBuilder messageString = new StringBuilder();

            messageString.Append("RP ");
            messageString.Append(device.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(start.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(end.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(this.WorkstationID.ToString(CultureInfo.InvariantCulture));

            sendClientMessage(HostDriverType.Grd, device, messageString.ToString(), true);
        }

        /// <summary>
        /// Sends a client message requesting the BNCS to send router tallies for 
        /// the any index in the range specified in this message that has changed
        /// since the last time it was sent to us (a non-forced polling)
        /// </summary>
        /// <param name="device">router number to use</param>
        /// <param name="start">start destination number</param>
        /// <param name="end">end destination number</param>
        /// <returns>not applicable</returns>
        public void RouterQuery(uint device, uint start, uint end)
        {
            // validate
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if ((start < 1) | (start > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("start");
            }
            if ((end < 1) | (end > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("end");
            }
            if (start > end)
            {
                throw new ArgumentOutOfRangeException("start", "Starting destination is greater than the ending destination");
            }

            StringBuilder messageString = new StringBuilder();

            messageString.Append("RQ ");
            messageString.Append(device.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(start.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(end.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(this.WorkstationID.ToString(CultureInfo.InvariantCulture));

            sendClientMessage(HostDriverType.Grd, device, messageString.ToString(), true);
        }

        /// <summary>
        /// Lock a given destination to the current source
        /// </summary>
        /// <param name="device">router number to use</param>
        /// <param name="start">start destination</param>
        /// <param name="end">end destination</param>
        /// <param name="locked">true to lock, false to unlock</param>
        public void RouterLock(uint device, uint start, uint end, bool locked)
        {
            // validate
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if ((start < 1) | (start > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("start");
            }
            if ((end < 1) | (end > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("end");
            }
            if (start > end)
            {
                throw new ArgumentOutOfRangeException("start", "Starting destination number is greater than the end destination number");
            }

            StringBuilder messageString = new StringBuilder();

            messageString.Append("RL ");
            messageString.Append(device.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(start.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(end.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(locked ? "1" : "0");
            messageString.Append(" ");
            messageString.Append(this.WorkstationID.ToString(CultureInfo.InvariantCulture));

            sendClientMessage(HostDriverType.Grd, device, messageString.ToString(), true);
        }

        /// <summary>
        /// Set a GPI to enabled or disabled
        /// </summary>
        /// <param name="device">GPIO driver number</param>
        /// <param name="gpi">gpi number to set</param>
        /// <param name="enabled">true to turn the GPI light on, false to turn it off</param>
        public void GpiSet(uint device, uint gpi, bool enabled)
        {
            // validate
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if ((gpi < 1) | (gpi > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("gpi");
            }

            StringBuilder messageString = new StringBuilder();

            messageString.Append("GS ");
            messageString.Append(device.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(enabled ? "1" : "0");
            messageString.Append(" ");
            messageString.Append(gpi.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(this.WorkstationID.ToString(CultureInfo.InvariantCulture));

            sendClientMessage(HostDriverType.Gpid, device, messageString.ToString(), true);
        }

        /// <summary>
        /// Sends a client message requesting the BNCS to send GPI tallies for 
        /// the *entire* range specified in this message
        /// </summary>
        /// <param name="device">GPIO driver number</param>
        /// <param name="start">start GPI number</param>
        /// <param name="end">end GPI number</param>
        /// <returns>not applicable</returns>
        public void GpiPoll(uint device, uint start, uint end)
        {
            // validate
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if ((start < 1) | (start > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("start");
            }
            if ((end < 1) | (end > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("end");
            }
            if (start > end)
            {
                throw new ArgumentOutOfRangeException("start", "Starting GPI is greater than the ending GPI");
            }

            StringBuilder messageString = new StringBuilder();

            messageString.Append("GP ");
            messageString.Append(device.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(start.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(end.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(this.WorkstationID.ToString(CultureInfo.InvariantCulture));

            sendClientMessage(HostDriverType.Gpid, device, messageString.ToString(), true);
        }

        /// <summary>
        /// Sends a client message requesting the BNCS to send GPI tallies for 
        /// the any index in the range specified in this message that has changed
        /// since the last time it was sent to us (a non-forced polling)
        /// </summary>
        /// <param name="device">GPIO driver number</param>
        /// <param name="start">start GPI number</param>
        /// <param name="end">end GPI number</param>
        /// <returns>nothing, or throws an exception on error</returns>
        public void GpiQuery(uint device, uint start, uint end)
        {
            // validate
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if ((start < 1) | (start > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("start");
            }
            if ((end < 1) | (end > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("end");
            }
            if (start > end)
            {
                throw new ArgumentOutOfRangeException("start", "Starting GPI is greater than the ending GPI");
            }

            StringBuilder messageString = new StringBuilder();

            messageString.Append("GQ ");
            messageString.Append(device.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(start.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(end.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(this.WorkstationID.ToString(CultureInfo.InvariantCulture));

            sendClientMessage(HostDriverType.Gpid, device, messageString.ToString(), true);
        }

        /// <summary>
        /// Lock a given GPIO to the current state
        /// </summary>
        /// <param name="device">GPIO driver number</param>
        /// <param name="start">start GPI number</param>
        /// <param name="end">end GPI number</param>
        /// <param name="locked">true to lock, false to unlock</param>
        public void GpiLock(uint device, uint start, uint end, bool locked)
        {
            // validate
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }
            if ((start < 1) | (start > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("start");
            }
            if ((end < 1) | (end > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("end");
            }
            if (start > end)
            {
                throw new ArgumentOutOfRangeException("start", "Starting GPI number is greater than the end GPI number");
            }

            StringBuilder messageString = new StringBuilder();

            messageString.Append("GL ");
            messageString.Append(device.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(start.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(end.ToString(CultureInfo.InvariantCulture));
            messageString.Append(" ");
            messageString.Append(locked ? "1" : "0");
            messageString.Append(" ");
            messageString.Append(this.WorkstationID.ToString(CultureInfo.InvariantCulture));

            sendClientMessage(HostDriverType.Gpid, device, messageString.ToString(), true);
        }

        /// <summary>
        /// Send a message to the BNCS which is the same as typing a message into its web interface's console
        /// </summary>
        /// <param name="message">text to send</param>
        public void VerbatimMessage(string message)
        {
            sendClientMessage(HostDriverType.Csi, message, true);
        }


        /*  METHODS/PROPERTIES FOR HOSTED DRIVERS */

        /// <summary>
        /// Registers as a driver for the given device ID
        /// </summary>
        /// <param name="device">device number to use</param>
        /// <returns>nothing, or fails with exception</returns>
        private void RegisterForDriverID(uint device)
        {
            // validate
            if (WeAreNotConnected())
            {
                this.NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }

            int result;
            // Bit 15 marks multi-hosting. Example: device 12 gives wParam 32780.
            int wParamVal = ((int)(device) | 0x8000); // set the 'multi-hosting enabled' bit

            try
            {
                this.LogMessage("Registering for driver ID " + device.ToString("000"));
                result = NativeMethods.SendMessage(this.WindowHandle, 2193, this.LocalHandle, wParamVal);
                this.NetworkStatus.MessagesTx++;
                this.LogMessage("BBC_REGDEVICEID32 completed with return " + result);

                // Return codes 1 to 3 are turned into exceptions. Any other value is treated as
                // success.
                switch (result)
                {
                    case 1:
                        throw new BncsCommunicationException("Invalid ID supplied");
                    case 2:
                        throw new BncsCommunicationException("ID already registered");
                    case 3:
                        throw new BncsCommunicationException("CSI not in driver mode");
                }
            }
            catch (Exception ex)
            {
                throw new BncsCommunicationException(ex.Message);
            }
        }

        /// <summary>
        /// Un-Registers as a driver for the given device ID
        /// </summary>
        /// <param name="device">device number to use</param>
        /// <returns>nothing, or fails with exception</returns>
        private void UnregisterForDriverID(uint device)
        {
            // validate
            if (WeAreNotConnected())
            {
                this.NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }
            if ((device < 1) | (device > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("device");
            }

            try
            {
                this.LogMessage("Unregistering for driver ID " + device.ToString("000"));
                int result = NativeMethods.SendMessage(this.WindowHandle, 2185, this.LocalHandle, (int)device);
                this.NetworkStatus.MessagesTx++;
                this.LogMessage("BBC_UNREGDEVICEID completed with return " + result);
            }
            catch (Exception ex)
            {
                throw new BncsCommunicationException(ex.Message);
            }
        }


        /// <summary>
        /// Un-Registers all hosted drivers
        /// </summary>
        public void UnregisterAllHostedDrivers()
        {
            // use the regular Unregister method so that the driver status is updated to reflect it's unregistered state
            foreach (BNCSHostedDriver eachDriver in hostedDrivers)
            {
                // Each driver is de-registered but stays in hostedDrivers. Failures are logged per
                // driver and the loop continues.
                UnregisterHostedDriver(eachDriver);
            }
        }

        /// <summary>
        /// Adds a hosted driver and registers it with the CSI
        /// </summary>
        /// <param name="driverType">type of the hosted driver</param>
        /// <param name="driverNumber">driver number to host</param>
        /// <param name="size">number of indices of the driver</param>
        public BNCSHostedDriver AddHostedDriver(HostedDriverType driverType, uint driverNumber, uint size)
        {
            // validate
            if ((driverNumber < 1) | (driverNumber > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("driverNumber");
            }
            if ((size < 1) | (size > Limits.MaxDestinations))
            {
                throw new ArgumentOutOfRangeException("size");
            }
            // Driver numbers are unique within this instance; a second AddHostedDriver with the
            // same number is rejected before anything is sent.
            if (hostedDrivers.ContainsKey(driverNumber))
            {
                throw new ArgumentException("Driver already exists with this number", "driverNumber");
            }

            BNCSHostedDriver newDriver;

            // The hosted driver is given RevertiveUpdateReceived as its callback, so values it
            // publishes are sent as driver revertives through this instance.
            newDriver = new BNCSHostedDriver(driverType, driverNumber, size, RevertiveUpdateReceived);

            // The driver is stored before registration is attempted, so it stays in the collection
            // even if registration with the host driver fails.
            hostedDrivers.Add(driverNumber, newDriver);
            LogMessage(string.Format("Created new HostedDriver: type:{0} number:{1} size:{2}", driverType, driverNumber, size));

            // register with the BNCS CSI host driver to start UDP pports communication
            RegisterHostedDriver(newDriver);

            return newDriver;
        }

        private void RegisterHostedDriver(BNCSHostedDriver myDrive)
        {
            // because we might kick this off from multiple threads do an up-front check 
            // to avoid lots of exceptions if trying to connect when disconnected
            if (WeAreNotConnected())
            {
                this.NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }

            // attempt to register this new CSI driver with the BNCS
            // we are lucky that the BNCS handles determining who is our 'Master' controller
            // and the API gives us nice status indications of whether we are registered or not with it
            // (new driver = register and start up; already registered = initiate re-sync/re-broadcast)
            try
            {
                this.LogMessage(string.Format("Attempting CSI registration for driver {0}", myDrive.DriverNumber));
                RegisterForDriverID(myDrive.DriverNumber);
                // Registered becomes true only when RegisterForDriverID did not throw.
                // Communication failures are logged and the driver stays in hostedDrivers
                // unregistered.
                myDrive.Registered = true;
                this.LogMessage(string.Format("CSI registration successful for driver {0}", myDrive.DriverNumber));
            }
            catch (BncsCommunicationException ex)
            {
                this.LogMessage(string.Format("Unable to register with CSI for driver {0}: error was '{1}'", myDrive.DriverNumber, ex.Message), severity: LogDisplayEntrySeverity.ERROR);
            }
        }

        /// <summary>
        /// Removes a BNCS CSI driver from this CSI instance
        /// </summary>
        public void RemoveHostedDriver(uint driverNumber)
        {
            // validate
            if ((driverNumber < 1) | (driverNumber > Limits.MaxDevices))
            {
                throw new ArgumentOutOfRangeException("driverNumber");
            }
            if (hostedDrivers.ContainsKey(driverNumber) == false)
            {
                throw new ArgumentException("No driver exists with this number", "driverNumber");
            }

            // look up this driver
            BNCSHostedDriver myDrive = hostedDrivers[driverNumber];

            // stop monitoring it
            UnregisterHostedDriver(myDrive);

            // clean up our reference
            LogMessage(string.Format("Removing hosted driver {0} from our collection..", driverNumber));
            hostedDrivers.Remove(driverNumber);
        }

        /// <summary>
        /// Remove a driver registration from CSI
        /// </summary>
        /// <param name="myDrive"></param>
        private void UnregisterHostedDriver(BNCSHostedDriver myDrive)
        {
            // because we might kick this off from multiple threads do an up-front check 
            // to avoid lots of exceptions if trying to connect when disconnected
            if (WeAreNotConnected())
            {
                this.NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }

            try
            {
                this.LogMessage(string.Format("Attempting CSI de-registration for driver {0}", myDrive.DriverNumber));
                UnregisterForDriverID(myDrive.DriverNumber);
                // Registered is cleared only on success. If de-registration fails the flag keeps
                // its previous value.
                myDrive.Registered = false;
                this.LogMessage(string.Format("CSI de-registration successful for driver {0}", myDrive.DriverNumber));
            }
            catch (BncsCommunicationException ex)
            {
                this.LogMessage(string.Format("Unable to de-register with CSI for driver {0}: error was '{1}'", myDrive.DriverNumber, ex.Message), severity: LogDisplayEntrySeverity.ERROR);
            }
        }

        /// <summary>
        /// New revertive has been received from the consuming application, send out the new value.
        /// </summary>
        /// <param name="type">the type of the driver to update</param>
        /// <param name="number">the driver to update</param>
        /// <param name="index">the index to update</param>
        /// <param name="value">the new value to publish</param>
        private void RevertiveUpdateReceived(HostedDriverType type, uint number, uint index, string value)
        {
            try
            {
                this.LogMessage(string.Format("New revertive to send for driver {0}: index {1} = '{2}'", number, index, value));
                sendDriverRevertive(type, number, value, index);
            }
            catch (BncsNotConnectedException)
            {
            }
        }

        private void sendDriverReply(string networkMessage, uint originatingWs = 0, bool pollReply = false, bool writeNow = false)
        {
            int wParamVal;

            if (writeNow == true)
            {
                wParamVal = 0x8000;
            }
            else
            {
                wParamVal = 0;
            }

            int msgType;
            string msgTypeString;

            if (pollReply == true)
            {
                msgType = 2188;
                msgTypeString = "DEVDRVPOLLMSG";
            }
            else
            {
                msgType = 2187;
                msgTypeString = "DEVDRVREVMSG";
            }

            wParamVal |= (int)originatingWs;
            LogMessage(string.Format("Sending '{0}' to CSI for WS#{1} via {2}{3}", networkMessage, originatingWs, msgTypeString, writeNow ? " (asserting NOW bit)" : ""), 6);

            this.NetworkStatus.MessagesTx++;
            IntPtr messageIntPtr = Marshal.StringToHGlobalAnsi(networkMessage);

            try
            {
                NativeMethods.BNCS32TxMessage(this.WindowHandle, msgType, wParamVal, messageIntPtr, 1, networkMessage.Length + 1);
            }
            catch (Exception ex)
            {
                throw new BncsCommunicationException(ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(messageIntPtr);
            }
        }

        /// <summary>
        /// Send a router revertive (RR) to the BNCS
        /// </summary>
        public void sendRouterRevertive(uint driverNumber, int source, uint index, uint originatingWs = 0, bool pollReply = false, bool writeNow = false)
        {
            // Build the wire protocol message
            string messageString = string.Format("RR {0} {1} {2}", driverNumber, index, source);

            // send it using the common method
            sendDriverReply(messageString, originatingWs, pollReply, writeNow);
        }
        public void sendRouterRevertive(uint driverNumber, string source, uint index, uint originatingWs = 0, bool pollReply = false, bool writeNow = false)
        {
            // Build the wire protocol message
            string messageString = string.Format("RR {0} {1} {2}", driverNumber, index, source);

            // send it using the common method
            sendDriverReply(messageString, originatingWs, pollReply, writeNow);
        }

        /// <summary>
        /// Send a info revertive (IR) to the BNCS
        /// </summary>
        public void sendInfoRevertive(uint driverNumber, string contents, uint index, uint originatingWs = 0, bool pollReply = false, bool writeNow = false)
        {
            // Build the wire protocol message
            string messageString = string.Format("IR {0:D3} {1:D3} '{2}'", driverNumber, index, contents);

            // send it using the common method
            sendDriverReply(messageString, originatingWs, pollReply, writeNow);
        }

        /// <summary>
        /// Send a GPID revertive (GR) to the BNCS
        /// </summary>
        public void sendGpidRevertive(uint driverNumber, string value, uint index, uint originatingWs = 0, bool pollReply = false, bool writeNow = false)
        {
            // Build the wire protocol message
            string messageString = string.Format("GR {0} {1} {2}", driverNumber, index, value);

            // send it using the common method
            sendDriverReply(messageString, originatingWs, pollReply, writeNow);
        }
        public void sendGpidRevertive(uint driverNumber, bool value, uint index, uint originatingWs = 0, bool pollReply = false, bool writeNow = false)
        {
            // Build the wire protocol message
            string messageString = string.Format("GR {0} {1} {2}", driverNumber, index, value ? "1" : "0");

            // send it using the common method
            sendDriverReply(messageString, originatingWs, pollReply, writeNow);
        }

        public void sendDriverRevertive(HostedDriverType type, uint driverNumber, string value, uint index, uint originatingWs = 0, bool pollReply = false, bool writeNow = false)
        {
            // A type not listed here sends nothing.
            switch (type)
            {
                case HostedDriverType.Gpid:
                    sendGpidRevertive(driverNumber, value, index, originatingWs, pollReply, writeNow);
                    break;
                case HostedDriverType.Grd:
                    sendRouterRevertive(driverNumber, value, index, originatingWs, pollReply, writeNow);
                    break;
                case HostedDriverType.Id:
                    sendInfoRevertive(driverNumber, value, index, originatingWs, pollReply, writeNow);
                    break;
            }
        }

        public void CacheControl(CsiCache newCacheSetting)
        {
            // validate
            if (WeAreNotConnected())
            {
                this.NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }

            NativeMethods.SendMessage(this.WindowHandle, 2036, (int)newCacheSetting, 0);
            this.NetworkStatus.MessagesTx++;
        }

        public void CacheFlush()
        {
            // validate
            if (WeAreNotConnected())
            {
                this.NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }

            NativeMethods.SendMessage(this.WindowHandle, 2038, 0, 0);
            this.NetworkStatus.MessagesTx++;
        }

        public CsiCache CacheQuery()
        {
            // validate
            if (WeAreNotConnected())
            {
                this.NetworkStatus.Errors++;
                throw new BncsNotConnectedException();
            }

            int result = NativeMethods.SendMessage(this.WindowHandle, 2040, 0, 0);
            this.NetworkStatus.MessagesTx++;

            // Any result that is not a defined CsiCache value, including failure codes, is
            // reported as Off.
            if (Enum.IsDefined(typeof(CsiCache), result) == true)
            {
                return (CsiCache)result;
            }
            else
            {
                return CsiCache.Off;
            }
        }

        /* MESSAGE HANDLING   */

        /// <summary>
        /// Creates a new Windows message listening thread, and then calls the thread's lifecycle message handler (blocking)
        /// </summary>
        private void ListenerThread()
        {
            LogMessage("Started BNCS message RX thread");

            BNCSRxWindow MessageListener = null;

            // Create a message listener window for the BNCS UDP pports communication
            try
            {
                MessageListener = new BNCSRxWindow(ReceiveMessage);
                // this handle is required to start the communication, we need to record it
                LocalHandle = (int)MessageListener.Handle;
            }
            catch (Win32Exception)
            {
                LocalHandle = 0;
                LogMessage("FAILED to create BNCS message RX window", severity: LogDisplayEntrySeverity.ERROR);
            }
            finally
            {
                // signal that we have completed our window handle creation so that the main thread can continue
                semaphore.Set();
            }

            // With no handle there is no message loop, so no BNCS messages will be received by
            // this instance.
            if (LocalHandle == 0)
            {
                LogMessage("FAILED to create BNCS message RX window, null handle returned", severity: LogDisplayEntrySeverity.ERROR);
                return;
            }
            else
            {
                LogMessage("BNCS message RX Window created with handle " + LocalHandle.ToString(CultureInfo.InvariantCulture) + ".");
            }

            // Listen receive messages as long as the socket is connected
            try
            {
                // Runs this thread's message loop; ReceiveMessage is called from here, on this
                // thread, not the caller's.
                Application.Run();
                LogMessage("BNCS message RX Window terminated cleanly");
            }
            catch (System.Threading.ThreadAbortException)
            {
                LogMessage("BNCS message RX Window thread aborted un-cleanly", severity: LogDisplayEntrySeverity.ERROR);
            }
            finally
            {
                // The window handle is destroyed and LocalHandle is reset however the loop ends.
                if (MessageListener != null) MessageListener.DestroyHandle();
                MessageListener = null;
                LocalHandle = 0;
            }

            LogMessage("BNCS message RX Window & thread gone for good");
        }

        /// <summary>
        /// Handle an incoming BNCS UDP windows message
        /// </summary>
        /// <param name="m">Incoming message for this windows message window procedure</param>
        /// <returns>1, or 0 when a hosted driver refuses a redundancy request</returns>
        protected IntPtr ReceiveMessage(Message m)
        {
            // Only messages above 1024 and below 48000 are logged, shown as their offset from
            // 1024. Example: 2074 is logged as 1050.
            if ((m.Msg > 1024) & (m.Msg < 48000))
            {
                LogMessage("windows message caught: " + (m.Msg - 1024), 6);
            }
            switch (m.Msg)
            {
                // BBC_COPYDATA: Handle making a windows copy data exchange to write directly the datastrcuture to our address space
                case 2074:
                    {
                        CopyDataCount++;
                        LogMessage(CopyDataCount + " BBC_COPYDATA called (WParam: " + m.WParam.ToString() + " LParam: " + m.LParam.ToString() + ")", 6);
                        // The data block is handed to BNCS32RxMessage using this window's handle
                        // and the raw wParam and lParam.
                        NativeMethods.BNCS32RxMessage(m.HWnd.ToInt32(), m.WParam.ToInt32(), m.LParam.ToInt32());
                        break;
                    }
                // BNCS_TXVERINFO: Handle a request from the BNCS to supply a window handle for comms
                case 2032:
                    {
                        // The handle exchange is acted on only while not yet connected, so a
                        // repeated TXVERINFO after connection is ignored.
                        if (WeAreNotConnected())
                        {
                            // handle and process the recipt of the handle for BNCS message comms to give to the BNCS
                            LogMessage("Received handle from BNCS host driver (WS:" + m.LParam.ToString() + ")", 6);
                            this.NetworkStatus.MessagesRx++;

                            // Register this handle with all the 32bit windows message SAPI's to listen for BNCS broadcasts
                            if (Connected(m.WParam.ToInt32()))
                            {
                                // set the workstation ID and raise the connected event
                                WorkstationID = (uint)m.LParam.ToInt32();
                                OnConnected(new BncsConnectedEventArgs(m.WParam.ToInt32()));

                                // now that we know we're connected, register again for all defined drivers (for the benefit of redundant installations)
                                // if the communication is not available yet this will quietly fail
                                foreach (BNCSHostedDriver driver in this.hostedDrivers)
                                {
                                    RegisterHostedDriver(driver);
                                }
                            }
                        }
                        break;
                    } 
                // BNCS_TXCLOSE: Handle closing notification from the BNCS, probably not important but heh if we want to do anything we know the connection is severed
                case 2175:
                    {
                        LogMessage("Closing message received", severity:LogDisplayEntrySeverity.ERROR);
                        this.NetworkStatus.MessagesRx++;

                        // inform our host driver that this connection has been closed
                        NetworkStatus.ConnectState = HostDriverConnectState.Disconnected;
                        // After a close the client registration is considered gone, so
                        // RegisterAsClient can be called again after reconnecting.
                        IsRegisteredAsClient = false;

                        // Fire Closing event
                        OnClosing(new BncsClosingEventArgs());
                        break;
                    }
                // BBC_DBCHANGE
                case 2174:
                    {
                        // this message is send whenever there was a successful Modify
                        // due to a pre-existing router, gpid, or info driver message
                        // (as distinct from a BBC_CLIENTMESSAGE from this software)
                        BncsClientDatabaseChangeEventArgs sd = new BncsClientDatabaseChangeEventArgs();
                        sd.DriverNumber = (uint)m.WParam.ToInt32(); // wParam gives Device (0-499)
                        // High 16 bits of LParam are the database number and the low 16 bits are
                        // the index. Example: LParam 0x00030010 gives database 3 and index 16.
                        sd.DatabaseNumber= (uint)m.LParam.ToInt32() >> 16; // LParam = MAKELONG(Database, 0),
                        sd.DatabaseIndex = (uint)(m.LParam.ToInt32() & 0xffff); // MAKELONG(0, Index)

                        LogMessage("DATABASECHANGE: Device=" + sd.DriverNumber.ToString(CultureInfo.InvariantCulture) + " DB=" + sd.DatabaseNumber.ToString(CultureInfo.InvariantCulture) + " Index=" + sd.DatabaseIndex.ToString(CultureInfo.InvariantCulture), 6);
                        this.NetworkStatus.MessagesRx++;

                        // Changes for devices with no client registration are counted and logged
                        // but not passed on.
                        if (this.clientRegistrations.ContainsKey(sd.DriverNumber) == true)
                        {
                            this.clientRegistrations[sd.DriverNumber].IncomingDatabaseChange(sd);
                        }
                        break;
                    }
                // BNCS_TXRXDEVCHANGE: Router/GPID tally update's information receipt
                case 2163:
                    {
                        BncsClientTxRxNetMsgEventArgs msg = new BncsClientTxRxNetMsgEventArgs();

                        msg.DriverNumber = (uint)m.WParam.ToInt32(); // WParam is dev number
                        msg.Workstation = (uint)m.LParam.ToInt32() >> 16; // LParam's hi-work is WS#
                        // Only the two lowest bits of LParam's low word become the status; the
                        // high word is the workstation. Example: LParam 0x00050002 gives
                        // Workstation 5 and status value 2. Values outside TxRxNetMsgStatus map to
                        // Unknown.
                        int status = (m.LParam.ToInt32() & 0xffff) & 0x3; // LParam's lower 16 bits with bitflag for xting
                        if (Enum.IsDefined(typeof(TxRxNetMsgStatus), status) == true)
                        {
                            msg.DeviceStatus = (TxRxNetMsgStatus)status;
                        }
                        else
                        {
                            msg.DeviceStatus = TxRxNetMsgStatus.Unknown;
                        }


                        string logMsg = "Dev=" + msg.DriverNumber + " WS=" + msg.Workstation + " Status=" + msg.DeviceStatus.ToString();
                        LogMessage("NETTXRXSTATUS: " + logMsg, 6);
                        this.NetworkStatus.MessagesRx++;

                        // fire event
                        OnClientTxRxNetMsg(msg);

                        break;
                    }
                // BNCS_RXINFONETMSG: Handle an Info Driver Message
                case 2244:
                    {
                        string logMsg;

                        // Parse the message, write to log, and update active registrations
                        // Note that all message are automatically subscribed but paged on their WS
                        // so this message reflects every single 'MODIFY' messages
                        try
                        {
                            logMsg = Marshal.PtrToStringAnsi(m.LParam);
                        }
                        catch (Exception ex)
                        {
                            LogMessage("Exception retrieving RXINFONETMSG message: " + ex.Message, 5, severity: LogDisplayEntrySeverity.ERROR);
                            break;
                        }

                        LogMessage("RXINFONETMSG: " + logMsg, 6);
                        this.NetworkStatus.MessagesRx++;
                        OnVerbatimMessageReceived(new BncsVerbatimMessageEventArgs(logMsg));

                        var incomingIR = NativeMethods.MatchIDrev.Match(logMsg);
                        if (incomingIR.Success)
                        {
                            var groups = incomingIR.Groups;
                            BncsInfoDriverClientRevertiveEventArgs irMessage = new BncsInfoDriverClientRevertiveEventArgs();
                            irMessage.DriverNumber = Convert.ToUInt32(groups[1].Value, CultureInfo.InvariantCulture);
                            irMessage.Index = Convert.ToUInt32(groups[2].Value, CultureInfo.InvariantCulture);
                            irMessage.Message = groups[3].ToString();
                            irMessage.NetworkMessage = logMsg;

                            if (this.clientRegistrations.ContainsKey(irMessage.DriverNumber) == true)
                            {
                                this.clientRegistrations[irMessage.DriverNumber].IncomingRevertive(irMessage);
                            }
                        }
                        break;
                    }
                // BNCS_RXRTRNETMSG: Handle Router Driver Message
                case 2224:
                    {
                        string logMsg; 

                        // Parse the message, write to log, and update active registrations
                        // Note that all message are automatically subscribed but paged on their WS
                        // so this message reflects every single 'MODIFY' messages
                        try
                        {
                            logMsg = Marshal.PtrToStringAnsi(m.LParam);
                        }
                        catch (Exception ex)
                        {
                            LogMessage("Exception retrieving RXRTRNETMSG message: " + ex.Message, severity: LogDisplayEntrySeverity.ERROR);
                            break;
                        }

                        LogMessage("RXRTRNETMSG: " + logMsg, 6);
                        this.NetworkStatus.MessagesRx++;
                        OnVerbatimMessageReceived(new BncsVerbatimMessageEventArgs(logMsg));

                        var incomingRR = NativeMethods.MatchRTRrev.Match(logMsg);
                        if (incomingRR.Success)
                        {
                            var groups = incomingRR.Groups;
                            BncsRouterClientRevertiveEventArgs rrMessage = new BncsRouterClientRevertiveEventArgs();
                            rrMessage.DriverNumber = Convert.ToUInt32(groups[1].Value, CultureInfo.InvariantCulture);
                            rrMessage.Index = Convert.ToUInt32(groups[2].Value, CultureInfo.InvariantCulture);
                            rrMessage.Source = Convert.ToInt32(groups[3].Value, CultureInfo.InvariantCulture);
                            // SourceName is taken from the fourth capture group; the numeric
                            // source comes from the third.
                            rrMessage.SourceName = groups[4].ToString();
                            rrMessage.NetworkMessage = logMsg;

                            if (this.clientRegistrations.ContainsKey(rrMessage.DriverNumber) == true)
                            {
                                this.clientRegistrations[rrMessage.DriverNumber].IncomingRevertive(rrMessage);
                            }
                        }
                        break;
                    }   
                // BNCS_RXGPINETMSG: Handle GPID Driver Message
                case 2234:
                    {
                        string logMsg;

                        // Parse the message, write to log, and update active registrations
                        // Note that all message are automatically subscribed but paged on their WS
                        // so this message reflects every single 'MODIFY' messages
                        try
                        {
                            logMsg = Marshal.PtrToStringAnsi(m.LParam);
                        }
                        catch (Exception ex)
                        {
                            LogMessage("Exception retrieving RXGPINETMSG message: " + ex.Message, 5, severity: LogDisplayEntrySeverity.ERROR);
                            break;
                        }

                        LogMessage("RXGPINETMSG: " + logMsg, 6);
                        this.NetworkStatus.MessagesRx++;
                        OnVerbatimMessageReceived(new BncsVerbatimMessageEventArgs(logMsg));

                        Match incomingGPIrev = NativeMethods.MatchGPIrev.Match(logMsg);
                        if (incomingGPIrev.Success)
                        {
                            var groups = incomingGPIrev.Groups;
                            BncsGpiClientRevertiveEventArgs gpiMessage = new BncsGpiClientRevertiveEventArgs();
                            gpiMessage.DriverNumber = Convert.ToUInt32(groups[1].Value, CultureInfo.InvariantCulture);
                            gpiMessage.Index = Convert.ToUInt32(groups[2].Value, CultureInfo.InvariantCulture);
                            // Only a value of 1 in the fourth group counts as on; any other number
                            // is off.
                            if (Convert.ToInt32(groups[4].Value, CultureInfo.InvariantCulture) == 1)
                            {
                                gpiMessage.Status = true;
                            }
                            else
                            {
                                gpiMessage.Status = false;
                            }
                            gpiMessage.NetworkMessage = logMsg;

                            if (this.clientRegistrations.ContainsKey(gpiMessage.DriverNumber) == true)
                            {
                                this.clientRegistrations[gpiMessage.DriverNumber].IncomingRevertive(gpiMessage);
                            }
                        }
                        break;
                    }      
                // BNCS_PKTSERNUMERR: Packet serial number errors message - used for driver/driver redundancy switching
                case 49224:
                    {
                        BncsClientPktSerErrEventArgs pktserrEvent = new BncsClientPktSerErrEventArgs();
                        // For this message wParam is the workstation and lParam is the device; the
                        // fields are assigned in that order.
                        pktserrEvent.Workstation = (uint)m.WParam.ToInt32();
                        pktserrEvent.DriverNumber= (uint)m.LParam.ToInt32();
                        string logMsg = "Dev=" + pktserrEvent.DriverNumber + " WS=" + pktserrEvent.Workstation;
                        LogMessage("PKTSERNUMERR: " + logMsg, 6);
                        this.NetworkStatus.MessagesRx++;

                        // fire event
                        OnClientPktSerErrEventArgs(pktserrEvent);

                        break;
                    }
                // BBC_REQDEVGORXONLY: Handling driver/driver redundancy switching, we've been asked if we are ready to go to RX only mode
                case 2179:
                    {
                        LogMessage("REQDEVGORXONLY for hosted driver: " + m.LParam.ToString(), 6);

                        // we were only sent a LocalHandle parameter, so we need to find the driver which sent this message
                        if (this.hostedDrivers.ContainsKey((uint)m.LParam.ToInt32()) == true)
                        {
                            // A return value of 0 tells the host driver that this hosted driver
                            // refuses the switch, and 1 accepts it. Drivers that are not hosted
                            // here fall through to the default return of 1.
                            if ((this.hostedDrivers[(uint)m.LParam.ToInt32()]).RedundancyREQDEVGORXONLY() == false) return (IntPtr)(0);
                            return (IntPtr)(1);
                        }
                        break;
                    }
                // BBC_DEVICEIDINUSE: The ID is already in use, going into error mode
                case 2190:
                    {
                        LogMessage("DEVICEIDINUSE for hosted driver: " + m.LParam.ToString(), 6);

                        // we were only sent a LocalHandle parameter, so we need to find the driver which sent this message
                        if (this.hostedDrivers.ContainsKey((uint)m.LParam.ToInt32()) == true)
                        {
                            this.hostedDrivers[(uint)m.LParam.ToInt32()].RedundancyDEVICEIDINUSE();
                        }
                        break;
                    }
                // BBC_REQDEVGOTXRX: Handling driver/driver redundancy switching, we've been asked if we are ready to go to GO mode
                case 2180:
                    {
                        LogMessage("REQDEVGOTXRX for hosted driver: " + m.LParam.ToString(), 6);

                        // we were only sent a LocalHandle parameter, so we need to find the driver which sent this message
                        if (this.hostedDrivers.ContainsKey((uint)m.LParam.ToInt32()) == true)
                        {
                            // Same refusal convention as REQDEVGORXONLY: 0 refuses, 1 accepts.
                            if (this.hostedDrivers[(uint)m.LParam.ToInt32()].RedundancyREQDEVGOTXRX() == false) return (IntPtr)(0);
                            return (IntPtr)(1);
                        }
                        break;
                    }
                // BBC_INQDEVGOTXRX: Handling driver/driver redundancy switching, we've been asked if we are ready to go to GO mode
                case 2181:
                    {
                        LogMessage("INQDEVGOTXRX for hosted driver: " + m.LParam.ToString(), 6);

                        // we were only sent a LocalHandle parameter, so we need to find the driver which sent this message
                        if (this.hostedDrivers.ContainsKey((uint)m.LParam.ToInt32()) == true)
                        {
                            // Same refusal convention: 0 means not ready, 1 means ready.
                            if (this.hostedDrivers[(uint)m.LParam.ToInt32()].RedundancyINQDEVGOTXRX() == false)  return (IntPtr)(0);
                            return (IntPtr)(1);
                        }
                        break;
                    }
                // BBC_CLIENTMSG
                case 2189:
                    {
                        string logMsg;

                        try
                        {
                            logMsg = Marshal.PtrToStringAnsi(m.LParam);
                        }
                        catch (Exception ex)
                        {
                            LogMessage("Exception retrieving CLIENTMSG message: " + ex.Message, 5, severity: LogDisplayEntrySeverity.ERROR);
                            break;
                        }

                        LogMessage("CLIENTMSG: " + logMsg, 6);
                        this.NetworkStatus.MessagesRx++;
                        OnVerbatimMessageReceived(new BncsVerbatimMessageEventArgs(logMsg));

                        BncsDriverDirectiveEventArgs driverCommandMessage;
                        if (BncsDriverDirectiveEventArgs.TryParse(logMsg, out driverCommandMessage) == true)
                        {
                            // Directives for drivers not hosted here, or with a different driver
                            // type, are not acted on.
                            if (this.hostedDrivers.ContainsKey(driverCommandMessage.DriverNumber) == true)
                            {
                                BNCSHostedDriver driver = this.hostedDrivers[driverCommandMessage.DriverNumber];
                                if (driver.DriverType == driverCommandMessage.TargetDriverType)
                                {
                                    switch (driverCommandMessage.ClientRequest)
                                    {
                                        case HostedDriverDirective.Change:
                                            driver.IncomingClientRequest(driverCommandMessage.Index, driverCommandMessage.NewValue, driverCommandMessage.OriginatingWS);
                                            break;
                                        case HostedDriverDirective.Poll:
                                        case HostedDriverDirective.Query: // consume and re-broadcast the query/poll results requested
                                            try
                                            {
                                                bool query = (driverCommandMessage.ClientRequest == HostedDriverDirective.Query);
                                                // The directive's Index is used as the end of the
                                                // requested range, with StartIndex as the start.
                                                this.LogMessage(string.Format("{3} request: driver {0}, indices {1} to {2}", driverCommandMessage.DriverNumber, driverCommandMessage.StartIndex, driverCommandMessage.Index, driverCommandMessage.ClientRequest));
                                                BNCSHostedDriverPollResults pollResults = driver.RetrievePollResults(driverCommandMessage.StartIndex, driverCommandMessage.Index);
                                                for (int i = 0; i < pollResults.NumberOfResults; i++)
                                                {
                                                    // Every reply in a poll or query batch goes out
                                                    // without the write-now bit except the last, which
                                                    // sets it. With 3 results, only i == 2 asserts it.
                                                    // Query requests are sent as poll replies.
                                                    sendDriverRevertive(driverCommandMessage.TargetDriverType, driverCommandMessage.DriverNumber, pollResults.PollResults[i].Value, pollResults.PollResults[i].Index, driverCommandMessage.OriginatingWS, query, (i == (pollResults.NumberOfResults - 1)));
                                                }
                                            }
                                            catch (ArgumentException ex)
                                            {
                                                LogMessage(driverCommandMessage.ClientRequest.ToString() + " request failed: " + ex.Message, severity: LogDisplayEntrySeverity.WARNING);
                                            }
                                            break;
                                        default:
                                            break;

                                    }
                                }
                                else
                                {
                                    LogMessage("Ignoring mis-matched driver type for client request", severity: LogDisplayEntrySeverity.WARNING);
                                }
                            }
                        }
                        break;
                    } 
            }
            // Default processing of the source message for any unhandled messages we have
            return (IntPtr)(1);
        }

        public override void Disconnect()
        {
            // de-register ourselves as a client first since such messages require a valid open connection with the BNCS
            if (IsRegisteredAsClient == true)
            {
                // Client de-registration is sent before hosted drivers are removed and before the
                // base disconnect, while the connection is still open.
                UnregisterAsClient();
            }

            UnregisterAllHostedDrivers();

            // call generic disconnect method
            base.Disconnect();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
