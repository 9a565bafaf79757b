// Stand-in for the BNCS programs: the CSI and the router and info host drivers, which on Windows
// answer the library through window messages and the BNCS DLLs. Not the real BNCS, only a plain
// host that lets the library's own code run on Linux; on Windows the real programs replace it.
// bncsstub.c forwards every DLL call here. It keeps the limits, the workstation number, a device
// table with database names, the connections, client registrations, hosted driver ids, the current
// revertive of every index, IF modes, the cache setting, redundancy masters and a record of every
// message it was sent. Its user declares devices, sends host messages to windows and reads replies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BncsStandIn
{
    public enum DeviceKind { Router, Info, Gpi }

    public class Device
    {
        public uint Number { get; set; }
        public DeviceKind Kind { get; set; }
        public uint Size { get; set; }
        /// <summary>The IF mode a new driver connection for this device starts in (2 = TxRx)</summary>
        public int IfMode { get; set; } = 2;
        /// <summary>The CSI ini file version reported by the device status (as CsiIniFileVersion)</summary>
        public int Version { get; set; } = 2;
        /// <summary>Names by database, then by index</summary>
        public Dictionary<uint, Dictionary<uint, string>> Names { get; } = new Dictionary<uint, Dictionary<uint, string>>();
    }

    /// <summary>One message the library sent to the host; Text holds the text it carried, if any</summary>
    public class Received
    {
        public int Handle, Msg, WParam, LParam;
        public string Text;
        public override string ToString() => $"{Handle:X} {Msg} {WParam} {LParam} {Text}";
    }

    public sealed class BncsHost
    {
        class Connection
        {
            public int Comms, Window, IfMode;
            public char Kind; // C: CSI client, R: router driver, I: info driver
            public uint Device;
            public bool Client, PacketErrors;
            public Dictionary<uint, HashSet<uint>> Registrations = new Dictionary<uint, HashSet<uint>>();
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int Dispatcher(int call, int hWnd, int msg, int wParam, int lParam, IntPtr data, int length);
        [DllImport("user32.dll", EntryPoint = "StandInSetDispatch")] static extern void SetUser32(Dispatcher d);
        [DllImport("bncs32.dll", EntryPoint = "StandInSetDispatch")] static extern void SetBncs32(Dispatcher d);
        [DllImport("handleShare.dll", EntryPoint = "StandInSetDispatch")] static extern void SetHandleShare(Dispatcher d);
        [DllImport("grd32fix.dll", EntryPoint = "StandInSetDispatch")] static extern void SetGrd32Fix(Dispatcher d);
        [DllImport("info32fix.dll", EntryPoint = "StandInSetDispatch")] static extern void SetInfo32Fix(Dispatcher d);

        const int CsiHandle = 0x7E000000, RouterHosts = 0x7E100000, InfoHosts = 0x7E200000, CommsHandles = 0x7E300000;
        static readonly MethodInfo wndProc = typeof(NativeWindow).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly Regex revertive = new Regex(@"^(RR|IR|GR) (\d+) (\d+) (.*)$", RegexOptions.Singleline);
        static readonly Regex modify = new Regex(@"^RM (\d+) (\d+) (\d+) '(.*)' ", RegexOptions.Singleline);
        static readonly Regex infoWrite = new Regex(@"^IW (\d+) '(.*)' (\d+) (\d+)$", RegexOptions.Singleline);
        static readonly int[] textCodes = { 2124, 2134, 2144, 2159, 2160, 2165, 2187, 2188, 2726 };
        static Dispatcher dispatcher;
        static BncsHost current;

        readonly object sync = new object();
        readonly Dictionary<int, Connection> connections = new Dictionary<int, Connection>();
        readonly Dictionary<uint, Device> devices = new Dictionary<uint, Device>();
        readonly Dictionary<uint, Connection> hostedIds = new Dictionary<uint, Connection>();
        readonly Dictionary<(uint, uint), (string Prefix, string Value)> revertives = new Dictionary<(uint, uint), (string, string)>();
        readonly Dictionary<int, (int Msg, int WParam, string Text)> pending = new Dictionary<int, (int, int, string)>();
        readonly Dictionary<uint, uint> masters = new Dictionary<uint, uint>();
        int nextComms = CommsHandles, nextToken;

        public uint Workstation { get; set; } = 1;
        public int MaxDevices { get; set; } = 999;
        public int MaxDatabases { get; set; } = 9;
        public int MaxSources { get; set; } = 4096;
        public int MaxSourceNames { get; set; } = 4096;
        public int MaxDestinations { get; set; } = 4096;
        public int MaxDestinationNames { get; set; } = 4096;
        /// <summary>Whether the CSI accepts hosted driver ids</summary>
        public bool DriverMode { get; set; } = true;
        public int Cache { get; private set; }
        public List<Received> Received { get; } = new List<Received>();

        /// <summary>
        /// Makes a new host the one that answers every DLL call of the process.
        /// </summary>
        public static BncsHost Start()
        {
            current = new BncsHost();
            if (dispatcher == null)
            {
                dispatcher = (call, hWnd, msg, wParam, lParam, data, length) => current.Dispatch(call, hWnd, msg, wParam, lParam, data, length);
                SetUser32(dispatcher); SetBncs32(dispatcher); SetHandleShare(dispatcher); SetGrd32Fix(dispatcher); SetInfo32Fix(dispatcher);
            }
            return current;
        }

        public Device Declare(uint number, DeviceKind kind, uint size)
        {
            lock (sync) return devices[number] = new Device { Number = number, Kind = kind, Size = size };
        }

        /// <summary>Sends a host message to a window of the process and returns its reply</summary>
        public int Send(int window, int msg, int wParam, int lParam)
        {
            lock (sync) return Deliver(window, msg, (IntPtr)wParam, (IntPtr)lParam);
        }

        /// <summary>Hands text to a window the way bncs32 does: BBC_COPYDATA, then BNCS32RxMessage</summary>
        public int SendText(int window, int msg, int wParam, string text)
        {
            lock (sync)
            {
                pending[++nextToken] = (msg, wParam, text);
                return Deliver(window, 2074, (IntPtr)msg, (IntPtr)nextToken);
            }
        }

        public void ReportPacketError(uint device, uint workstation)
        {
            lock (sync)
                foreach (var c in connections.Values.Where(c => c.PacketErrors).ToList()) Deliver(c.Window, 49224, (IntPtr)workstation, (IntPtr)device);
        }

        int Dispatch(int call, int hWnd, int msg, int wParam, int lParam, IntPtr data, int length)
        {
            try
            {
                lock (sync)
                {
                    switch (call)
                    {
                        case 3: return ReceiveText(hWnd, lParam);
                        case 4: return CsiHandle;
                        case 5: return IsDevice((uint)wParam, DeviceKind.Router) ? RouterHosts + wParam : 0;
                        case 6: return IsDevice((uint)wParam, DeviceKind.Info) ? InfoHosts + wParam : 0;
                    }
                    bool hasText = call == 2 && textCodes.Contains(msg);
                    var received = new Received { Handle = hWnd, Msg = msg, WParam = wParam, LParam = lParam, Text = hasText ? Marshal.PtrToStringAnsi(data) : null };
                    Received.Add(received);
                    return Handle(received, data, length);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("BNCS stand-in: " + ex);
                return 0;
            }
        }

        bool IsDevice(uint number, DeviceKind kind) => devices.TryGetValue(number, out var d) && d.Kind == kind;

        int Handle(Received r, IntPtr data, int length)
        {
            if (r.Handle == CsiHandle)
            {
                switch (r.Msg)
                {
                    case 49153: return Accept('C', r.WParam, 0, 2032, (int)Workstation);
                    case 49245: return MaxDevices;
                    case 49243: return MaxDatabases;
                    case 49234: return MaxSources;
                    case 49235: return MaxSourceNames;
                    case 49233: return MaxDestinations;
                    case 49236: return MaxDestinationNames;
                }
                return 0;
            }
            if (r.Handle > RouterHosts && r.Handle <= RouterHosts + 0xFFFF && r.Msg == 49155) return Accept('R', r.WParam, (uint)(r.Handle - RouterHosts), 2739, 0);
            if (r.Handle > InfoHosts && r.Handle <= InfoHosts + 0xFFFF && r.Msg == 49154) return Accept('I', r.WParam, (uint)(r.Handle - InfoHosts), 2729, 0);
            if (!connections.TryGetValue(r.Handle, out Connection c))
            {
                NativeWindow window = NativeWindow.FromHandle((IntPtr)r.Handle);
                if (window == null) return 0;
                int result = Deliver(r.Handle, r.Msg, (IntPtr)r.WParam, (IntPtr)r.LParam);
                // Windows destroys a window that leaves WM_CLOSE to DefWindowProc. Mono cannot destroy
                // a plain NativeWindow (DestroyHandle throws), so the handle is released instead.
                if (r.Msg == 16) window.ReleaseHandle();
                return result;
            }
            switch (r.Msg)
            {
                case 16:
                case 2725:
                case 2735:
                    connections.Remove(c.Comms);
                    foreach (var id in hostedIds.Where(h => h.Value == c).Select(h => h.Key).ToList()) hostedIds.Remove(id);
                    return 0;
                case 2732: return c.IfMode;
                case 2733: return c.IfMode = r.WParam;
                case 2054: c.Client = r.LParam == 4; return 0;
                case 2274:
                case 2276:
                    {
                        uint device = (uint)(Marshal.ReadInt16(data, 0) & 0x7FFF);
                        uint start = (ushort)Marshal.ReadInt16(data, 2), end = (ushort)Marshal.ReadInt16(data, 4);
                        if (!c.Registrations.TryGetValue(device, out var indices)) c.Registrations[device] = indices = new HashSet<uint>();
                        if (r.Msg == 2274 && (Marshal.ReadInt16(data, 0) & 0x8000) == 0) indices.Clear();
                        for (uint i = start; i <= end; i++) { if (r.Msg == 2274) indices.Add(i); else indices.Remove(i); }
                        return 0;
                    }
                case 2275: c.Registrations.Remove((uint)r.LParam); return 0;
                case 49222:
                case 49223: c.PacketErrors = r.Msg == 49222; return 0;
                case 2124:
                case 2134:
                case 2144:
                case 2159:
                case 2160: Route(c, r.Msg, r.Text); return 1;
                case 2164:
                    {
                        string name = Name((uint)Marshal.ReadInt16(data, 0), (uint)Marshal.ReadInt16(data, 2), (uint)Marshal.ReadInt32(data, 4));
                        WriteText(data, length, name ?? "");
                        return name == null ? 0 : 1;
                    }
                case 2165:
                    {
                        uint database = (r.WParam & 0x8000) != 0 ? 1u : 0u;
                        for (uint i = 1; i <= MaxDestinations; i++) if (Name((uint)(r.WParam & 0x7FFF), database, i) == r.Text) return (int)i;
                        return 0;
                    }
                case 2041:
                    {
                        if (!devices.TryGetValue((uint)r.WParam, out Device d)) return 0;
                        string type = d.Kind == DeviceKind.Router ? "Grd" : d.Kind == DeviceKind.Info ? "Info" : "Gpid";
                        string defined = string.Concat(d.Names.Keys.OrderBy(k => k));
                        WriteText(data, length, $"{d.Number},{d.Version},{type},{d.Size},{d.Size},{defined}");
                        return 1;
                    }
                case 2193:
                    {
                        uint id = (uint)(r.LParam & 0x7FFF);
                        if (!DriverMode) return 3;
                        if (id < 1 || id > MaxDevices) return 1;
                        if (hostedIds.TryGetValue(id, out var holder) && holder != c) return 2;
                        hostedIds[id] = c;
                        return 0;
                    }
                case 2185:
                    if (hostedIds.TryGetValue((uint)r.LParam, out var owner) && owner == c) hostedIds.Remove((uint)r.LParam);
                    return 0;
                case 2187:
                case 2188:
                    {
                        Match m = revertive.Match(r.Text);
                        if (!m.Success) return 0;
                        string value = m.Groups[1].Value == "IR" ? m.Groups[4].Value.Substring(1, m.Groups[4].Value.Length - 2) : m.Groups[4].Value;
                        Store(uint.Parse(m.Groups[2].Value), uint.Parse(m.Groups[3].Value), m.Groups[1].Value, value);
                        return 1;
                    }
                case 2036: Cache = r.WParam; return 0;
                case 2040: return Cache;
                case 2726:
                    Store(c.Device, (uint)r.WParam, "IR", r.Text);
                    foreach (var other in connections.Values.Where(o => o.Kind == 'I' && o.Device == c.Device && o != c).ToList())
                        SendText(other.Window, 2722, (int)c.Device, r.WParam + "," + r.Text);
                    return 1;
                case 2727:
                    WriteText(data, length, revertives.TryGetValue((c.Device, (uint)r.WParam), out var slot) ? slot.Value : "");
                    return 1;
                case 2736: Store(c.Device, (uint)r.WParam, "RR", r.LParam.ToString()); return 1;
                case 2737: return revertives.TryGetValue((c.Device, (uint)r.WParam), out var routed) ? int.Parse(routed.Value) : 0;
                case 49244:
                    {
                        uint master = (uint)r.LParam >> 16, slave = (uint)r.LParam & 0xFFFF;
                        if (!connections.TryGetValue(r.WParam, out var s) || s.Device != slave || c.Device != master) return 0;
                        masters[slave] = master;
                        return (int)master;
                    }
            }
            return 0;
        }

        int Accept(char kind, int window, uint device, int reply, int lParam)
        {
            var c = new Connection { Comms = ++nextComms, Window = window, Kind = kind, Device = device };
            c.IfMode = devices.TryGetValue(device, out var d) ? d.IfMode : 0;
            connections[c.Comms] = c;
            Deliver(window, reply, (IntPtr)c.Comms, (IntPtr)lParam);
            return 1;
        }

        /// <summary>
        /// A client net message, routed by its prefix. The CSI's own copy of an RM (2159/2160) updates
        /// the database; the copy sent for the device goes to that device's driver as a user string.
        /// </summary>
        void Route(Connection from, int carrier, string text)
        {
            string[] tokens = text.Split(' ');
            if (tokens.Length < 2 || tokens[0].Length != 2 || !uint.TryParse(tokens[1], out uint device)) return;
            string prefix = tokens[0];
            if (prefix == "RM")
            {
                Match m = modify.Match(text);
                if (!m.Success) return;
                if (carrier == 2159 || carrier == 2160)
                {
                    uint database = uint.Parse(m.Groups[2].Value), index = uint.Parse(m.Groups[3].Value);
                    if (!devices.TryGetValue(device, out Device d)) return;
                    if (!d.Names.TryGetValue(database, out var names)) d.Names[database] = names = new Dictionary<uint, string>();
                    names[index] = m.Groups[4].Value;
                    foreach (var c in connections.Values.Where(c => c.Kind == 'C' && c.Registrations.ContainsKey(device)).ToList())
                        Deliver(c.Window, 2174, (IntPtr)device, (IntPtr)(int)((database << 16) | index));
                }
                else
                {
                    foreach (var c in connections.Values.Where(c => c.Kind != 'C' && c.Device == device).ToList())
                        SendText(c.Window, c.Kind == 'R' ? 2740 : 2730, 0, text);
                }
                return;
            }
            if (!"RC IW GS RP RQ RL IP IQ IL GP GQ GL".Split(' ').Contains(prefix)) return;
            if (hostedIds.TryGetValue(device, out Connection host))
            {
                SendText(host.Window, 2189, 0, text);
                return;
            }
            if (prefix == "RC" && tokens.Length > 3)
            {
                foreach (var c in connections.Values.Where(c => c.Kind == 'R' && c.Device == device).ToList())
                    Deliver(c.Window, 2738, (IntPtr)int.Parse(tokens[3]), (IntPtr)int.Parse(tokens[2]));
            }
            else if (prefix == "IW")
            {
                Match m = infoWrite.Match(text);
                if (!m.Success) return;
                foreach (var c in connections.Values.Where(c => c.Kind == 'I' && c.Device == device).ToList())
                    SendText(c.Window, 2728, int.Parse(m.Groups[3].Value), m.Groups[2].Value);
            }
            else if ((prefix[1] == 'P' || prefix[1] == 'Q') && tokens.Length > 3 && from.Client)
            {
                string kind = prefix[0] + "R";
                for (uint i = uint.Parse(tokens[2]); i <= uint.Parse(tokens[3]); i++)
                {
                    if (revertives.TryGetValue((device, i), out var stored) && stored.Prefix == kind)
                        SendText(from.Window, Code(kind), 0, Text(device, i, stored.Prefix, stored.Value));
                }
            }
        }

        /// <summary>Keeps the revertive and sends it to every client registered for its index</summary>
        void Store(uint device, uint index, string prefix, string value)
        {
            revertives[(device, index)] = (prefix, value);
            foreach (var c in connections.Values.Where(c => c.Kind == 'C' && c.Client && c.Registrations.TryGetValue(device, out var i) && i.Contains(index)).ToList())
                SendText(c.Window, Code(prefix), 0, Text(device, index, prefix, value));
        }

        static int Code(string prefix) => prefix == "RR" ? 2224 : prefix == "IR" ? 2244 : 2234;

        static string Text(uint device, uint index, string prefix, string value) =>
            $"{prefix} {device} {index} " + (prefix == "IR" ? "'" + value + "'" : value);

        string Name(uint device, uint database, uint index) =>
            devices.TryGetValue(device, out var d) && d.Names.TryGetValue(database, out var names) && names.TryGetValue(index, out var name) ? name : null;

        static void WriteText(IntPtr block, int length, string text)
        {
            byte[] bytes = Encoding.Default.GetBytes(text);
            int count = Math.Min(bytes.Length, length - 1);
            Marshal.Copy(bytes, 0, block, count);
            Marshal.WriteByte(block, count, 0);
        }

        int ReceiveText(int window, int token)
        {
            if (!pending.TryGetValue(token, out var p)) return 0;
            pending.Remove(token);
            IntPtr text = Marshal.StringToHGlobalAnsi(p.Text);
            try { return Deliver(window, p.Msg, (IntPtr)p.WParam, text); }
            finally { Marshal.FreeHGlobal(text); }
        }

        /// <summary>Calls the window's WndProc as user32 would, and returns Message.Result</summary>
        static int Deliver(int window, int msg, IntPtr wParam, IntPtr lParam)
        {
            // Only handles held by a NativeWindow of this process are found, and any other handle
            // gives 0. user32's SendMessage, by contrast, can reach any window, including windows
            // of other processes.
            NativeWindow target = NativeWindow.FromHandle((IntPtr)window);
            if (target == null) return 0;
            object[] args = { Message.Create((IntPtr)window, msg, wParam, lParam) };
            // WndProc runs at once on the calling thread while the host lock is held. user32's
            // SendMessage instead runs a window procedure on the thread that created the window.
            wndProc.Invoke(target, args);
            return ((Message)args[0]).Result.ToInt32();
        }
    }
}
