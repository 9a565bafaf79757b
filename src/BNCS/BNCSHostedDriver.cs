using System;
using System.Collections.Generic;
using System.ComponentModel;
using GarlaTix.Logging;

namespace GarlaTix.BNCS
{
  /// <summary>
  /// Represents a hosted driver previously created by a remote interface.
  /// </summary>

  public sealed class BNCSHostedDriver : IEquatable<BNCSHostedDriver>, INotifyPropertyChanged
  {
    /// <summary>
    /// Called synchronously from StoreValue to push a value to the host.
    /// </summary>
    internal delegate void SendUpdateToBncs(HostedDriverType type, uint number, uint index, string value);

    uint number, size;
    HostedDriverType type;
    /// <summary>
    /// Indexed from 1 to size, and element 0 is never used. A size of 100 allocates 101 elements.
    /// </summary>
    string[] tallyTable;
    string name;
    bool registered = false;
    HostDriverIFMode ifmode;
    bool commsfailed;

    SendUpdateToBncs SendUpdate;

    // NotifyPropertyChanged handling
    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged(string name)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }


    public event EventHandler<BNCSHostedDriverClientRequestEventArgs> ClientRequest;
    void OnClientRequest(BNCSHostedDriverClientRequestEventArgs e)
    {
      ClientRequest?.Invoke(this, e);
    }

    public event EventHandler<BncsIfModeEventArgs> IfModeChange;
    void OnIfModeChange(HostDriverIFMode newMode)
    {
      IfModeChange?.Invoke(this, new BncsIfModeEventArgs(newMode));
    }

    /// <summary>
    /// Values outside 1 to 999 throw, leave the number unchanged and raise no change notification.
    /// </summary>
    public uint DriverNumber
    {
      get { return number; }
      set
      {
        if (value >= 1 && value <= 999)
        {
          number = value;
        }
        else
        {
          throw new ArgumentOutOfRangeException("BNCS device number must be between 1 and 999");
        }
        OnPropertyChanged("DriverNumber");
      }
    }

    public uint DriverSize
    {
      get { return size; }
      set
      {
        // Zero throws. This check runs in the constructor before the table is allocated.
        if (value >= 1)
        {
          size = value;
        }
        else
        {
          throw new ArgumentOutOfRangeException("Driver size must be greater than 0");
        }
        OnPropertyChanged("DriverSize");
      }
    }

    public HostedDriverType DriverType
    {
      get { return type; }
      set
      {
        type = value;
        OnPropertyChanged("DriverType");
      }
    }

    public bool Registered
    {
      get { return registered; }
      set
      {
        registered = value;
        OnPropertyChanged("Registered");
      }
    }

    public HostDriverIFMode IfMode
    {
      get { return ifmode; }
      set
      {
        ifmode = value;
        OnPropertyChanged("IfMode");
      }
    }

    public bool CommsFailed
    {
      get { return commsfailed; }
      set
      {
        commsfailed = value;
        OnPropertyChanged("CommsFailed");
      }
    }

    LogDisplayEntryFactory logMsgGen = new LogDisplayEntryFactory() { LogCategory = "Info" };

    /// <summary>
    /// Creates a new hosted driver (tally table etc.) and initialises its values.
    /// </summary>
    /// <param name="type"></param>
    /// <param name="number"></param>
    /// <param name="size"></param>
    internal BNCSHostedDriver(HostedDriverType type, uint number, uint size, SendUpdateToBncs updateCallback)
    {
      DriverType = type;
      DriverNumber = number;
      DriverSize = size;
      CommsFailed = false; // default in IFMODE TXRX
      IfMode = HostDriverIFMode.TxRx;
      Registered = false;
      // The number is padded to three digits, so driver 7 is named HostDrv.007.
      name = "HostDrv." + number.ToString("000");
      logMsgGen.LogSubsection = "BNCS." + name;

      // Note we allocate from [1] to [size] because that makes way more sense to me than base 0! :)
      tallyTable = new string[size + 1];

      // Id drivers start with empty strings and every other type starts with "0".
      string starting_val = "0";
      if (type == HostedDriverType.Id)
      {
        starting_val = string.Empty;
      }

      for (uint cnt = 1; cnt <= size; cnt++)
      {
        // Initialise our array for this driver
        // to 0 or empty string. This is because
        // if we don't do this, the array values
        // sent to BNCS are space chars which is BAD!
        tallyTable[cnt] = starting_val;
      }

      // save our "stub" function so we can call it when
      // we receive tally updates from web clients
      if (updateCallback == null)
      {
        // Because a null callback throws here, SendUpdate is never null on a constructed instance.
        throw new ArgumentNullException("sendUpdate");
      }

      SendUpdate = updateCallback;
    }

    /// <summary>
    /// Setting the mode only when it differs means PropertyChanged fires only on a real change.
    /// </summary>
    public void ChangeIfMode(HostDriverIFMode newMode)
    {
      if (IfMode != newMode)
      {
        LogMessage($"Changing IFMODE > {newMode}", 5, LogDisplayEntrySeverity.MUNDANE);
        IfMode = newMode;
        OnIfModeChange(newMode);
      }
    }

    /// <summary>
    /// Always moves to RXONLY, whatever the comms state.
    /// </summary>
    public void RedundancyDEVICEIDINUSE()
    {
      LogMessage($"Currently {IfMode} and is being TOLD to go RXONLY. It will capitulate.", 5, LogDisplayEntrySeverity.MUNDANE);
      ChangeIfMode(HostDriverIFMode.RxOnly);
    }

    /// <summary>
    /// Checks whether the driver wants to go to RXONLY mode.
    /// Returns true if the driver is willing to go RXONLY,
    /// or false if it is 'happy' to stay in its current mode.
    /// </summary>
    /// <returns></returns>
    public bool RedundancyREQDEVGORXONLY()
    {
      // Willing to give up TXRX only while comms have failed.
      LogMessage($"Currently {IfMode} and reports STATUS={(CommsFailed?"FAIL":"OK")}. It is {(CommsFailed?"":"NOT ")}willing to go RXONLY", 5, LogDisplayEntrySeverity.MUNDANE);
      return CommsFailed;
    }

    /// <summary>
    /// Checks whether the driver wants to go into TXRX mode.
    /// Returns true if the driver (comms) is ok and it changed
    /// into TXRX mode.
    /// Returns false (or assumes false) if returns false or anything else.
    /// </summary>
    /// <returns>true if driver capitulates or false if it refuses</returns>
    public bool RedundancyREQDEVGOTXRX()
    {
      LogMessage($"Currently {IfMode} and reports STATUS={(CommsFailed ? "FAIL" : "OK")}. It is being TOLD to go TXRX. It will {(CommsFailed?"NOT ":"")}capitulate.", 5, LogDisplayEntrySeverity.MUNDANE);
      // Refuses while comms have failed and leaves the mode unchanged.
      if (CommsFailed) return false;
      ChangeIfMode(HostDriverIFMode.TxRx);
      return true;
    }

    /// <summary>
    /// Checks whether the driver wants to go to TXRX mode.
    /// Returns false if it wants to go RXONLY or true if the host can
    /// change this driver to TXRX
    /// </summary>
    /// <returns></returns>
    public bool RedundancyINQDEVGOTXRX()
    {
      LogMessage($"Currently {IfMode} and reports STATUS={(CommsFailed ? "FAIL" : "OK")}. It is {(CommsFailed?"NOT ":"")}willing to go TXRX", 5, LogDisplayEntrySeverity.MUNDANE);
      return !this.CommsFailed;
    }

    /// <summary>
    /// Valid indexes run from 1 to size inclusive.
    /// </summary>
    public string RetrieveValue(uint index)
    {
      if (index >= 1 && index <= size)
      {
        return this.tallyTable[index];
      }
      else
      {
        throw new ArgumentOutOfRangeException("index");
      }

    }

    public BNCSHostedDriverPollResult RetrievePollResult(uint index)
    {
      var result = new BNCSHostedDriverPollResult() { Index = index, Value = RetrieveValue(index) };
      return result;
    }

    /// <summary>
    /// Both bounds are inclusive and must lie within 1 to size, so 5 to 8 gives 4 results.
    /// </summary>
    public BNCSHostedDriverPollResults RetrievePollResults(uint startIndex, uint stopIndex)
    {
      if (startIndex < 1 || startIndex > this.size)
      {
        throw new ArgumentOutOfRangeException("startIndex");
      }
      if (stopIndex < 1 || stopIndex > this.size)
      {
        throw new ArgumentOutOfRangeException("stopIndex");
      }
      if (startIndex > stopIndex)
      {
        throw new ArgumentException("startIndex cannot be larger than stopIndex");
      }

      var retval = new BNCSHostedDriverPollResults
      {
        Type = type,
        PollResults = new List<BNCSHostedDriverPollResult>(),
        NumberOfResults = 0
      };

      for (uint index = startIndex; index <= Math.Min(stopIndex, size); index++)
      {
        var pollResult = new BNCSHostedDriverPollResult
        {
          Index = index,
          Value = tallyTable[index]
        };
        retval.NumberOfResults++;
        retval.PollResults.Add(pollResult);
      }

      return retval;
    }

    /// <summary>
    /// Stores a new value into our tally table and then sends
    /// an UPDATE to BNCS.
    /// </summary>
    public void StoreValue(uint index, string value , bool updateAlways = false)
    {
      if (index >= 1 && index <= size)
      {
        // only update BNCS if the value has changed.
        bool updateBncs = updateAlways || !String.Equals(tallyTable[index], value);

        // store the new value into our local table
        tallyTable[index] = value;
        LogMessage($"Storing new value '{value}' for index {index} (value {(updateBncs?"":"not ")}changed)", 6, LogDisplayEntrySeverity.MUNDANE);

        if (updateBncs)
        {
          // The value is already stored when this runs, so if the callback throws the table keeps
          // the new value.
          SendUpdate(this.DriverType, this.DriverNumber, index, value);
        }
      }
      else
      {
        throw new ArgumentOutOfRangeException("index out of bounds of the tallytable array");
      }
    }

    public void StoreValue(uint index, int source, bool updateAlways = false)
    {
      // The int is stored as its decimal text.
      StoreValue(index, source.ToString(), updateAlways);
    }

    public void StoreValue(uint index, bool status, bool updateAlways = false)
    {
      // Stored as "1" or "0", matching the numeric starting value.
      StoreValue(index, status ? "1" : "0", updateAlways);
    }

    /// <summary>
    /// Unlike StoreValue, an out-of-range index is logged and dropped instead of throwing.
    /// </summary>
    public void IncomingClientRequest(uint index, object value, uint originatingWs)
    {
      if (index >= 1 && index <= size)
      {
        LogMessage($"Client request received from WS{originatingWs}.. index: {index} value: '{value}'", 5, LogDisplayEntrySeverity.MUNDANE);
        OnClientRequest(new BNCSHostedDriverClientRequestEventArgs(index, value, originatingWs));
      } else
      {
        LogMessage($"Client request received for invalid index: {index}", 5, LogDisplayEntrySeverity.WARNING);
      }
    }

    /// <summary>
    /// Drivers compare equal on DriverNumber alone, whatever their type or size.
    /// </summary>
    public bool Equals(BNCSHostedDriver d)
    {
      if (d != null && d.DriverNumber == DriverNumber) return true;
      return false;
    }

    public bool Equals(uint driverNumber)
    {
      if (driverNumber == DriverNumber) return true;
      return false;
    }

    public override string ToString()
    {
      return $"{DriverType}\t{DriverNumber}";
    }
    private void LogMessage(string msg, int level = 5, LogDisplayEntrySeverity severity = LogDisplayEntrySeverity.MUNDANE)
    {
      Logger.LogMessage(logMsgGen.GiveMe(msg, level, severity));
    }
  }
}
