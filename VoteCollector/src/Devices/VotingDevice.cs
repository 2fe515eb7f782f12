/*
 * Defines the abstract contract a keypad voting device implements: connecting, authenticating,
 * preparing and running a vote, and sending text to keypads, with keypad input delivered through
 * KeypadDataReceived. Connection and voting state are tri-state nullable flags whose setters raise
 * change events and drive a shared AutoResetEvent. The event argument classes carry those states,
 * per-transponder connection loss and each received keypad reading. Sent messages are kept in a
 * MessageCache that GetMessageLog serializes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VoteCollector.Voting;

namespace VoteCollector.Devices
{
  abstract class VotingDevice
  {
    /// <summary>
    /// Shared by both status setters: it is set whenever a state becomes true or false and reset
    /// when a state becomes null, and it auto-resets after releasing one waiter.
    /// </summary>
    protected AutoResetEvent activeEvent = new AutoResetEvent(false);
    protected MessageCache msgCache = new MessageCache();

    public bool ReadyToVote { get; protected set; }
    public string Name { get; protected set; }
    public string Language { get; protected set; }
    public int BaseLimit { get; protected set; }
    public int ChannelLimit { get; protected set; }
    public int KeypadLimit { get; protected set; }

    private bool? isConnected;
    public bool? IsConnected
    {
      get { return isConnected; }
      protected set
      {
        // Only a real change updates the state and raises ConnectionStatusChanged, so assigning
        // the same value twice notifies once.
        if (value != isConnected)
        {
          if (!value.HasValue)
            activeEvent.Reset();
          else
            activeEvent.Set();

          isConnected = value;
          if (ConnectionStatusChanged != null)
            ConnectionStatusChanged(this, new ActiveEventArgs(value));
        }
      }
    }

    private bool? isVoting;
    public bool? IsVoting
    {
      get { return isVoting; }
      protected set
      {
        // Same rule as IsConnected: a null voting state resets activeEvent, false or true sets it,
        // and VotingStatusChanged fires only on change.
        if (value != isVoting)
        {
          if (!value.HasValue)
            activeEvent.Reset();
          else
            activeEvent.Set();
          
          isVoting = value;
          if (VotingStatusChanged != null)
            VotingStatusChanged(this, new ActiveEventArgs(value));
        }
      }
    }
    public event EventHandler<ActiveEventArgs> ConnectionStatusChanged;
    public event EventHandler<ActiveEventArgs> VotingStatusChanged;
    public virtual event EventHandler<LostConnectionEventArgs> LostConnectionChanged;

    protected Dictionary<int, BaseConfiguration> bases;
    
    public abstract bool? Connect(string hosts = null);
    public abstract bool? Disconnect();

    public abstract event EventHandler<KeypadDataReceivedEventArgs> KeypadDataReceived;

    public abstract bool Authenticate(string id);
    public abstract bool PrepareVoting(VotingAppType appType, int options, string data, int[] keypadRange);
    public abstract bool? StartVoting(bool revisable);
    public abstract void StopVoting();

    public abstract void SendMessage(string text, int keypad);
    public abstract int SendMessage(string text, int[] keypads);
    public abstract void ClearMessages();

    /// <summary>
    /// Returns the cache's serialized record of device messages; the format is defined by
    /// MessageCache.
    /// </summary>
    public string GetMessageLog()
    {
      return msgCache.GetSerializedData();
    }

    public abstract void Close();
  }

  public class ActiveEventArgs : EventArgs
  {
    public bool? IsActive { get; private set; }

    public ActiveEventArgs(bool? value)
    {
      IsActive = value;
    }
  }

  public class LostConnectionEventArgs : EventArgs
  {
    public bool Value { get; private set; }
    public int TransponderID { get; private set; }

    public LostConnectionEventArgs(bool value, int transponderID)
    {
      Value = value;
      TransponderID = transponderID;
    }
  }

  public class KeypadDataReceivedEventArgs : EventArgs
  {
    public int TransponderID { get; private set; }
    public int KeypadID { get; private set; }
    public string SerialNumber { get; private set; }
    public string Value { get; private set; }
    public int TimeStamp { get; private set; }
    public int BatteryLevel { get; private set; }

    /// <summary>
    /// BatteryLevel defaults to 3 when the caller omits it.
    /// </summary>
    public KeypadDataReceivedEventArgs(int transponderID, int keypadID, string serialNumber, string value,
      int timeStamp, int batteryLevel = 3)
    {
      TransponderID = transponderID;
      KeypadID = keypadID;
      SerialNumber = serialNumber;
      Value = value;
      TimeStamp = timeStamp;
      BatteryLevel = batteryLevel;
    }
  }
}
