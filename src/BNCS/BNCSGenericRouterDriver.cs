/*
 * Drives a BNCS generic router device through Windows messages. A dedicated thread owns a receive
 * window and its message pump, and the constructor blocks until that window has been created.
 * Callers poll the host for routings with GRDGETROUTING and send revertives with
 * GRDREVSTOREANDUPDATE, both through SendMessage to WindowHandle. The receive window decodes
 * crosspoint requests, revertive info, user strings and host redundancy messages. A locked
 * destination-to-source dictionary is the state shared between the listener thread and callers;
 * polls and GRDREVINFO messages fill it.
 */
using GarlaTix.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace GarlaTix.BNCS
{

  public sealed class BNCSGenericRouterDriver : BNCSDevice
  {
    // window message numbers used by the BNCS host driver
    const int BBC_COPYDATA = 2074;
    const int HOST_DRIVER_CLOSING = 2175;
    const int HOST_DRIVER_DEVDOWN = 2179;
    const int HOST_DRIVER_DEVUP = 2180;
    const int HOST_DRIVER_MASTERSLAVE = 2181;
    const int HOST_DRIVER_DEVIDINUSE = 2190;
    const int GRDREVSTOREANDUPDATE = 2736;
    const int GRDGETROUTING = 2737;
    const int GRDREQCROSSPOINT = 2738;
    const int HOST_DRIVER_CONNECTED = 2739;
    const int GRDUSERSTR = 2740;
    const int GRDDESTINFO = 2741;
    const int GRDREVINFO = 2742;

    public event EventHandler<BncsCrosspointRequestEventArgs> CrosspointRequest;
    void OnCrosspointRequest(BncsCrosspointRequestEventArgs e)
    {
      CrosspointRequest?.Invoke(this, e);
    }

    /// <summary>
    /// Maps destination number to source number. It holds only destinations that have been stored,
    /// so a missing key reads as source 0 in GetSource.
    /// </summary>
    readonly Dictionary<uint, int> destStore = new Dictionary<uint, int>();

    public BNCSGenericRouterDriver(string name, uint number, uint size = 4096)
    {
      // set up class variables
      Name = name;
      DeviceNumber = number;
      DestCount = size;
      DriverType = HostDriverType.Grd;
      logMsgGen.LogSubsection = name;
      // The check runs after the properties are set but before the listener thread is started, so
      // a rejected size leaves no thread or window behind.
      if (size == 0) throw new ArgumentOutOfRangeException("size", "GRD size is out of range");

      LogMessage($"Created new BNCS GRD '{Name}', #{DeviceNumber.ToString("000", CultureInfo.InvariantCulture)} with {size} destinations.", 5, LogDisplayEntrySeverity.SIGNIFICANT);


      // create a message pump for Windows message handling (e.g. incoming BNCS messages)
      windowThread = new Thread(ListenerThread);

      // get a lock on the thread to make sure no other thread changes ints value while were using it
      lock (windowThread)
      {
        windowThread.Name = "BNCS message listener window for " + Name;
        windowThread.Start();
      }
      // wait for the new thread to run the createwindow
      semaphore.WaitOne();
    }


    /// <summary>
    /// Valid destinations are 1 to DestCount - 1 in every range check here, so the default size of
    /// 4096 allows destinations 1 to 4095.
    /// </summary>
    public uint DestCount { get; }


    /// <summary>
    /// Stores a new internal routing. Does not send a revertive and does not poll the host for current status.
    /// </summary>
    /// <param name="destination"></param>
    /// <param name="source"></param>
    public bool UpdateDestInfo(uint destination, int source)
    {
      // Destination 0 and DestCount itself are rejected. An out-of-range value counts as an error
      // and throws rather than returning false, so this method only ever returns true.
      if (destination > 0 && destination < DestCount)
      {
        // The listener thread stores revertives while callers read, so every use of the store
        // takes its lock.
        lock (destStore)
        {
          if (destStore.ContainsKey(destination))
          {
            destStore[destination] = source;
          } else
          {
            destStore.Add(destination, source);
          }
        }

        LogMessage($"stored new routing: {source.ToString("0000", CultureInfo.InvariantCulture)} -> {destination.ToString("0000", CultureInfo.InvariantCulture)}", 5, LogDisplayEntrySeverity.SIGNIFICANT);
        return true;
      } else
      {
        NetworkStatus.Errors++;
        throw new ArgumentOutOfRangeException("destination", "Destination " +  destination + " is out of range");
      }
    }

    public int GetSource(uint destination)
    {
      if (destination > 0 && destination < DestCount)
      {
        lock (destStore)
        {
          // Destinations never polled or reported return 0 rather than throwing, so callers cannot
          // tell "routed to source 0" from "unknown".
          if (destStore.ContainsKey(destination))
          {
            return destStore[destination];
          } else
          {
            return 0; // not found in our internal store
          }
        }
      }
      else
      {
        NetworkStatus.Errors++;
        throw new ArgumentOutOfRangeException("destination", "destination " + destination + " is out of range");
      }
    }

    /// <summary>
    /// Gets a list of all destinations for the given source.
    /// </summary>
    /// <param name="Source"></param>
    /// <returns></returns>
    public List<uint> GetDestList(int Source)
    {
      var destList = new List<uint>();
      lock (destStore)
      {
        foreach (var item in destStore)
        {
          if (item.Value == Source)
          {
            destList.Add(item.Key);
          }
        }
      }
      // The list is a local copy, so it is sorted after the lock is released, and results come
      // back in ascending destination order.
      destList.Sort();
      return destList;
    }

    public bool Poll(uint destination)
    {
      // Connection is checked before the range, so a disconnected driver throws
      // BncsNotConnectedException even for a bad destination.
      if (WeAreNotConnected())
      {
        NetworkStatus.Errors++;
        throw new BncsNotConnectedException();
      }

      if (destination > 0 && destination < DestCount)
      {
        try
        {
          // Send message to conn
          int source = NativeMethods.SendMessage(WindowHandle, GRDGETROUTING, (int)destination, 0);
          LogMessage($"Polling host for destination {destination}. Source is: {source}", 6, GarlaTix.Logging.LogDisplayEntrySeverity.MUNDANE);
          NetworkStatus.MessagesTx++;
          // The SendMessage return value is taken as the source and written into the local store.
          // A value from SendMessage failures is stored the same way.
          UpdateDestInfo(destination, source);

          return true;
        }
        catch (Exception e)
        {
          NetworkStatus.Errors++;
          throw new BncsCommunicationException($"Exception ({e.Message}) polling GRD");
        }
      }
      else
      {
        NetworkStatus.Errors++;
        throw new ArgumentOutOfRangeException("destination", "Destination " + destination + " is out of range");
      }
    }

    public bool Poll(uint startDest, uint endDest)
    {
      Stopwatch sw = new Stopwatch();
      sw.Start();
      LogMessage($"Polling host for dests {startDest} to {endDest}", 5, LogDisplayEntrySeverity.MUNDANE);

      // Each destination goes through the single-destination Poll, which throws on any failure.
      // The loop stops at the first exception, and earlier destinations stay stored. If startDest
      // > endDest, nothing is polled, yet true is still returned.
      for (uint dest = startDest; dest <= endDest; dest++)
      {
        if (!Poll(dest)) { return false; }
      }
      sw.Stop();
      LogMessage($"Polled host for dests {startDest} to {endDest} in {sw.ElapsedMilliseconds}ms", 5, LogDisplayEntrySeverity.MUNDANE);
      return true;
    }

    public bool Poll()
    {
      // Covers the whole valid range. DestCount is at least 1 because of the constructor check, so
      // DestCount - 1 cannot underflow; with DestCount 1 the range is empty.
      return Poll(1, DestCount - 1);
    }

    public void SendRevertive(int source, uint destination)
    {
      if (WeAreNotConnected())
      {
        NetworkStatus.Errors++;
        throw new BncsNotConnectedException();
      }
      if (destination > 0 && destination < DestCount)
      {
        try
        {
          // WParam carries the destination and LParam the source. The local store is not updated
          // here, so GetSource keeps its old value until a poll or GRDREVINFO message changes it.
          NativeMethods.SendMessage(WindowHandle, GRDREVSTOREANDUPDATE, (int)destination, source);
          LogMessage($"Sending GRD revertive: {source} -> {destination}", 5, LogDisplayEntrySeverity.MUNDANE);
          NetworkStatus.MessagesTx++;
        }
        catch (Exception e)
        {
          NetworkStatus.Errors++;
          throw new BncsCommunicationException($"Exception ({e.Message}) sending revertive to GRD");
        }
      }
      else
      {
        NetworkStatus.Errors++;
        throw new ArgumentOutOfRangeException("destination", "Destination " + destination + " is out of range");
      }
    }

    public void SendRevertiveIfChanged(int source, uint destination)
    {
      if (destination > 0 && destination < DestCount)
      {
        // The comparison uses the local store, not the host, so it can be stale. Sending source 0
        // to a destination never stored is skipped, because GetSource returns 0 for it.
        if (source != this.GetSource(destination))
        {
          SendRevertive(source, destination);
        }
      }
      else
      {
        NetworkStatus.Errors++;
        throw new ArgumentOutOfRangeException("destination", "Destination " + destination + " is out of range");
      }
    }

    private void ListenerThread()
    {
      // create a window - a WINFORMS window, no messing about!
      LogMessage("Started BNCS message RX thread", 5, LogDisplayEntrySeverity.MUNDANE);
      BNCSRxWindow window = null;
      try
      {
        // ReceiveMessage is handed to the window, so message handling, and the events raised from
        // it, run on this listener thread.
        window = new BNCSRxWindow(new BNCSRxWindow.RxMessageDelegate(ReceiveMessage));
        LocalHandle = window.Handle.ToInt32();
      }
      catch (Win32Exception)
      {
        LocalHandle = 0;
        LogMessage("FAILED to create BNCS message RX window", 1, LogDisplayEntrySeverity.FATAL);
      }
      finally
      {
        // Set in finally so the constructor waiting on the semaphore is released even when window
        // creation fails. In that case it returns with LocalHandle 0.
        semaphore.Set();
      }

      // did we get a valid window handle?
      if (LocalHandle == 0)
      {
        LogMessage("FAILED to create BNCS message RX window, null handle returned", 1, LogDisplayEntrySeverity.FATAL);
      }
      else
      {
        // now run a message loop for this window/thread
        LogMessage(
          "BNCS message RX Window created with handle " +
          LocalHandle.ToString(CultureInfo.InvariantCulture) +
          ". Starting message pump", 5, LogDisplayEntrySeverity.MUNDANE);
        try
        {
          // Blocks this thread in a message loop until the loop is told to exit. All incoming BNCS
          // messages are dispatched during this call.
          Application.Run();
          // if we get here, it's all over...
          LogMessage("BNCS message RX Window terminated cleanly", 5, LogDisplayEntrySeverity.MUNDANE);
        }
        catch (ThreadAbortException)
        {
          LogMessage("BNCS message RX Window thread aborted un-cleanly", 1, LogDisplayEntrySeverity.FATAL);
        }
        finally
        {
          if (window != null)
          {
            window.DestroyHandle();
          }
          window = null;
          // Cleared after the window is destroyed, so a LocalHandle of 0 marks both "never
          // created" and "gone".
          LocalHandle = 0;
        }
      }
      LogMessage("BNCS message RX Window & thread gone for good", 5, LogDisplayEntrySeverity.MUNDANE);
    }

    private IntPtr ReceiveMessage(System.Windows.Forms.Message m)
    {
      string s;

      switch (m.Msg)
      {
        case BBC_COPYDATA:
          {
            CopyDataCount++;
            LogMessage($"{CopyDataCount} BBC_COPYDATA called (WParam: {m.WParam} LParam: {m.LParam})", 6, LogDisplayEntrySeverity.MUNDANE);
            // The message parameters are passed unchanged to the native BNCS32RxMessage.
            NativeMethods.BNCS32RxMessage(m.HWnd.ToInt32(), m.WParam.ToInt32(), m.LParam.ToInt32());
            break;
          }
        case HOST_DRIVER_CONNECTED:
          {
            // WParam is the comms number
            LogMessage("Received handle from BNCS host driver", 6, LogDisplayEntrySeverity.MUNDANE);
            // Connected decides from the comms number in WParam. GetIfMode and the Connected event
            // follow only when it returns true.
            if (this.Connected((int)m.WParam))
            {
              this.GetIfMode();
              OnConnected(new BncsConnectedEventArgs((int)m.WParam));
            }
            break;
          }
        case GRDREQCROSSPOINT:
          {
            int source = (int)m.LParam;
            // WParam is cast through int to uint to match the destination type. The destination is
            // not range-checked here; it is passed as-is to CrosspointRequest handlers, and the
            // local store is not changed.
            uint destination = (uint)(int)m.WParam;
            LogMessage($"CrossPoint Request: {source.ToString("0000", CultureInfo.InvariantCulture)} -> {destination.ToString("0000", CultureInfo.InvariantCulture)}", 6, LogDisplayEntrySeverity.MUNDANE);
            NetworkStatus.MessagesRx++;
            OnCrosspointRequest(new BncsCrosspointRequestEventArgs(this.DeviceNumber, source, destination));
            break;
          }

        case GRDUSERSTR: // For a device where UserStrings=Y in Routers.ini
          {
            NetworkStatus.MessagesRx++;
            try
            {
              // LParam is read as a pointer to an ANSI string. A failure to read it logs a warning
              // and skips ProcessUserString.
              s = Marshal.PtrToStringAnsi(m.LParam);
            }
            catch (Exception e)
            {
              LogMessage($"exception retrieving GRDUSERSTR message: {e.Message}", 5, LogDisplayEntrySeverity.WARNING);
              break;
            }
            // Save string buffer to public string object
            LogMessage($"GRDUSERSTR: {s}", 6, LogDisplayEntrySeverity.MUNDANE);
            ProcessUserString(s);
            break;
          }
        case GRDDESTINFO:
          // Only logged and counted; the local store is not touched.
          LogMessage($"GRDDESTINFO (ignored): {m.LParam} -> {m.WParam}", 6, LogDisplayEntrySeverity.MUNDANE);
          NetworkStatus.MessagesRx++;
          break;
        case GRDREVINFO: // For a device where RevertiveInfo=Y in Routers.ini
          {
            NetworkStatus.MessagesRx++;
            // Get HIWORD from the MSG LParam. This is the source number.
            int reportedSource = ((int)m.LParam) >> 16;

            // Get LOWORD from the MSG LParam. This is the destination number.
            int reportedDest = ((int)m.LParam) << 16;
            // Shifting left then right keeps the low 16 bits with sign extension. For LParam
            // 0x00050010, reportedDest is 16, while a low word of 0x8000 or more becomes negative.
            reportedDest >>= 16;

            LogMessage($"GRDREVINFO from {m.WParam}: {reportedSource} -> {reportedDest}", 6, LogDisplayEntrySeverity.MUNDANE);
            try
            {
              // A negative destination becomes a large uint and fails the range check. The
              // exception is swallowed so one bad revertive cannot break the message pump, though
              // UpdateDestInfo still counts it as an error.
              UpdateDestInfo((uint)reportedDest, reportedSource);
            } catch (ArgumentOutOfRangeException) { }
            break;
          }
        case HOST_DRIVER_CLOSING: // driver is going away (host changed)
          {
            LogMessage("BNCS closing message received, disconnecting from BNCS", 5, LogDisplayEntrySeverity.WARNING);
            NetworkStatus.MessagesRx++;
            // State is reset before OnClosing so handlers see the driver as disconnected with no
            // interface mode.
            NetworkStatus.ConnectState = HostDriverConnectState.Disconnected;
            NetworkStatus.IFMode = HostDriverIFMode.None;
            OnClosing(new BncsClosingEventArgs());
            break;
          }
        case HOST_DRIVER_DEVDOWN: // driver no comms
        case HOST_DRIVER_DEVUP: // driver has comms
        case HOST_DRIVER_DEVIDINUSE: // duplicate ID error
        case HOST_DRIVER_MASTERSLAVE:
          {
            NetworkStatus.MessagesRx++;
            // HostRedundancyMessage decides the reply: false sends 0 back to the host, true falls
            // through to 1.
            if (!HostRedundancyMessage(m.Msg))
            {
              return (IntPtr)0;
            }
            break;
          }
        default:
          break;
      }
      // Every other handled or unknown message is answered with 1.
      return (IntPtr)1;
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
    }
  }
}
