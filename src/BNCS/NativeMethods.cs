using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace GarlaTix.BNCS
{
    /// <summary>
    /// The window messaging and BNCS DLL calls that the devices use, and the patterns of the net
    /// messages they read. Each pattern matches the text this library itself writes.
    /// </summary>
    internal static class NativeMethods
    {
        internal const int WM_CLOSE = 16;

        [DllImport("user32.dll")]
        internal static extern int SendMessage(int hWnd, int msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        internal static extern int SendNotifyMessage(int hWnd, int msg, int wParam, int lParam);

        [DllImport("bncs32.dll")]
        internal static extern int BNCS32TxMessage(int hWnd, int msg, int wParam, IntPtr data, int lastPiece, int length);

        [DllImport("bncs32.dll")]
        internal static extern int BNCS32RxMessage(int hWnd, int wParam, int lParam);

        [DllImport("handleShare.dll")]
        internal static extern int GetCSIHandleFromDLL();

        [DllImport("grd32fix.dll")]
        internal static extern int GetGRDHandleFromDLL(uint device);

        [DllImport("info32fix.dll")]
        internal static extern int GetIDHandleFromDLL(uint device);

        /// <summary>RC dev source dest ',mask' ws: 2 device, 3 source, 4 destination, 5 mask, 6 ws</summary>
        internal static readonly Regex MatchDevRC = new Regex(@"^(RC) (\d+) (-?\d+) (\d+) ',(.*)' (\d+)$");
        /// <summary>IW dev 'text' slot ws: 2 device, 3 text, 4 slot, 5 ws</summary>
        internal static readonly Regex MatchDevIW = new Regex(@"^(IW) (\d+) '(.*)' (\d+) (\d+)$", RegexOptions.Singleline);
        /// <summary>GS dev state gpi ws: 2 device, 3 state, 4 gpi, 5 ws</summary>
        internal static readonly Regex MatchDevGS = new Regex(@"^(GS) (\d+) (\d+) (\d+) (\d+)$");
        /// <summary>RP|RQ|IP|IQ|GP|GQ dev start end ws: 2 device, 3 start, 4 end, 5 ws</summary>
        internal static readonly Regex MatchDevPollQuery = new Regex(@"^([RIG][PQ]) (\d+) (\d+) (\d+) (\d+)$");
        /// <summary>RR dev index source [name]: 1 device, 2 index, 3 source, 4 source name (empty when absent)</summary>
        internal static readonly Regex MatchRTRrev = new Regex(@"^RR (\d+) (\d+) (-?\d+)(?: (.*))?$");
        /// <summary>IR dev index 'text': 1 device, 2 index, 3 text</summary>
        internal static readonly Regex MatchIDrev = new Regex(@"^IR (\d+) (\d+) '(.*)'$", RegexOptions.Singleline);
        /// <summary>GR dev index state: 1 device, 2 index, 3 the state as sent, 4 its number</summary>
        internal static readonly Regex MatchGPIrev = new Regex(@"^GR (\d+) (\d+) ((\d+).*)$");
        /// <summary>RM dev database index 'name' flag ws: 2 device, 3 database, 4 index, 5 name, 6 flag, 7 ws</summary>
        internal static readonly Regex MatchUsrStrRM = new Regex(@"^(RM) (\d+) (\d+) (\d+) '(.*)' (-?\d+) (\d+)$", RegexOptions.Singleline);
        /// <summary>
        /// The CSI's device properties, written as "device,version,type,size0,size1,databases", e.g.
        /// "12,Version2,Grd,16,16,013": 1 device, 2 version and 3 type (names or numbers of
        /// CsiIniFileVersion and CsiIniFileType), 4 and 5 the sizes of databases 0 and 1, 6 the
        /// digits of the databases defined.
        /// </summary>
        internal static readonly Regex MatchDevStatus = new Regex(@"^(\d+),(\w+),(\w+),(\d+),(\d+),(\d*)$");
    }
}
