namespace GarlaTix.BNCS
{
    /// <summary>
    /// Connection state and message counters of one BNCS device.
    /// </summary>
    public class BncsNetworkStatus
    {
        public HostDriverConnectState ConnectState { get; set; }
        public HostDriverIFMode IFMode { get; set; }
        public HostDriverType DriverType { get; set; }
        public uint Errors { get; set; }
        public uint MessagesTx { get; set; }
        public uint MessagesRx { get; set; }
        public uint UserCounter1 { get; set; }
        public uint UserCounter2 { get; set; }
        public object Tag { get; set; }

        /// <summary>
        /// Zeroes the error, message and user counters; the state, mode and tag stay.
        /// </summary>
        public void ClearCounters()
        {
            Errors = 0;
            MessagesTx = 0;
            MessagesRx = 0;
            UserCounter1 = 0;
            UserCounter2 = 0;
        }
    }
}
