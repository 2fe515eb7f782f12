/*
 * Null-object VotingDevice that never connects or votes: its operations report failure (false, or
 * -1 for the multi-keypad send) or do nothing, Disconnect reports success, and KeypadDataReceived
 * is never raised.
 */
namespace VoteCollector.Devices
{
  class NoDevice : VotingDevice
  {
    public override event System.EventHandler<KeypadDataReceivedEventArgs> KeypadDataReceived;

    public NoDevice()
    {
      Name = "None";
      // Both backing fields start as null, so these assignments count as changes: the setters set
      // activeEvent and raise the status events.
      IsConnected = IsVoting = false;
    }

    public override bool? Connect(string hosts = null)
    {
      return false;
    }
    public override bool? Disconnect()
    {
      return true;
    }

    public override bool Authenticate(string id)
    {
      return false;
    }
    public override bool PrepareVoting(Voting.VotingAppType appType, int options, string data, int[] keypadRange)
    {
      return false;
    }
    public override bool? StartVoting(bool revisable)
    {
      return false;
    }
    public override void StopVoting()
    {
    }

    public override void SendMessage(string text, int keypad)
    {
    }
    public override int SendMessage(string text, int[] keypads)
    {
      return -1;
    }
    public override void ClearMessages()
    {
    }
    public override void Close()
    {
    }
  }
}
