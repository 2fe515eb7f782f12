// Stand-in for the Reply Plus base station SDK (ReplyPlusAPI), which no package registry serves.
// It holds only the members that Devices/ReplyPlus.cs calls. No USB base exists here. Over TCP a
// base is whatever peer listens at the address; it speaks in lines of text:
//   peer -> stand-in, first line:  serial|channel[|name[|version]]
//   peer -> stand-in, then:        serial|keypad|time|version|battery|value   (one keypad record)
//                                  ACK|keypad|serial      (a message was acknowledged)
//                                  TIMEOUT|keypad|serial  (a message timed out)
//   stand-in -> peer:              LOCK keys, UNLOCK keys, QUESTION number mode,
//                                  MSG keypad text, MSGSN serial text, BACKLIGHT on|off
// When the peer closes, OnError reports that the connection was forcibly closed.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace ReplyPlusAPI
{
    public class ReplyPlusAPIControl
    {
        public enum BasePowerLevel { Low, Middle, High }
        public enum Band { None, Band1, Band2, Band3, Band4, Band5, Band6, Band7 }
        public enum MnuAccess { None, All }
        public enum AnswerType { YesNoAbstain, MultiDigit, SequenceDigit }
        public enum AddrMode { Static, Dynamic }
        public enum OpMethod { Always, Voting }
        public enum OnTimer { Seconds10, Seconds20 }
        public enum PngTimer { Sec50 }

        public delegate void KeypadEventHandler(string baseSerial, string serialNumber, int keypadID);
        public delegate void TextEventHandler(string baseSerial, string data);

        public event KeypadEventHandler OnMessageAck;
        public event KeypadEventHandler OnKeypadMsgTimeout;
        public event TextEventHandler OnError;
        public event TextEventHandler OnDebug;

        private readonly ConcurrentQueue<string> votes = new ConcurrentQueue<string>();
        private TcpClient client;
        private StreamWriter writer;
        private bool keypadBacklight;

        public string ControlVersion { get { return "stand-in"; } }
        public bool Connected { get; private set; }
        public string BaseSerial { get; private set; }
        public int BaseChannel { get; private set; }
        public string BaseName { get; private set; }
        public string BaseVersion { get; private set; }
        public int KeypadListCount { get; private set; }
        public int NumberOfKeypadVotes { get { return votes.Count; } }

        public bool ExceptionsEnabled { get; set; }
        public bool ErrorsEnabled { get; set; }
        public bool DebugEnabled { get; set; }
        public AddrMode AddressMode { get; set; }
        public BasePowerLevel PowerLevel { get; set; }
        public Band AvoidWifi { get; set; }
        public bool KeypadLoginEnabled { get; set; }
        public bool Authentication { get; set; }
        public int MaxKeypadsAllowed { get; set; }
        public MnuAccess MenuAccess { get; set; }
        public OpMethod KeypadBacklightOpMethod { get; set; }
        public OnTimer KeypadBacklightOnTimer { get; set; }
        public bool ReceiveArrowOnAnyBase { get; set; }
        public bool AutoConnect { get; set; }
        public bool KeypadsOutOfRange { get; set; }
        public bool KeyLockFeedback { get; set; }
        public bool SecureLogin { get; set; }
        public bool KeypadHideVote { get; set; }
        public bool KeypadAlertEnabled { get; set; }
        public bool ShowSending { get; set; }
        public bool ShowReceived { get; set; }
        public bool MsgAckEnabled { get; set; }
        public bool PowerKeyDisabled { get; set; }
        public bool KeypadsPowerDown { get; set; }
        public PngTimer PingTimer { get; set; }

        public bool KeypadBacklight
        {
            get { return keypadBacklight; }
            set { keypadBacklight = value; Send("BACKLIGHT " + (value ? "on" : "off")); }
        }

        public void ValidateAPI(byte[] license)
        {
        }

        public string GetAvailableBases()
        {
            return "No device found";
        }

        public void Connect(string usbSerial)
        {
            throw new InvalidOperationException("No device found");
        }

        public void Connect(string ip, int port)
        {
            client = new TcpClient(ip, port);
            var reader = new StreamReader(client.GetStream());
            writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            var fields = (reader.ReadLine() ?? string.Empty).Split('|');
            if (fields.Length < 2)
            {
                client.Close();
                throw new IOException("Base did not identify itself.");
            }
            BaseSerial = fields[0];
            BaseChannel = int.Parse(fields[1]);
            BaseName = fields.Length > 2 ? fields[2] : "Reply Plus";
            BaseVersion = fields.Length > 3 ? fields[3] : string.Empty;
            Connected = true;
            new Thread(() => Receive(reader)) { IsBackground = true }.Start();
        }

        public void Disconnect()
        {
            Connected = false;
            if (client != null) client.Close();
        }

        public void ClearKeypadList()
        {
            KeypadListCount = 0;
        }

        public void AddKeypad(string group, int keypadID, bool login)
        {
            KeypadListCount++;
        }

        public void LockKeys(string keys)
        {
            Send("LOCK " + keys);
        }

        public void UnlockKeys(string keys)
        {
            Send("UNLOCK " + keys);
        }

        public void ClearDataBuffer()
        {
            string vote;
            while (votes.TryDequeue(out vote)) { }
        }

        public void BeginQuestion(int number, AnswerType mode)
        {
            Send("QUESTION " + number + " " + mode);
        }

        public string GetNextKeypadVote()
        {
            string vote;
            return votes.TryDequeue(out vote) ? vote : string.Empty;
        }

        public void SendMsgByID(int keypadID, string message)
        {
            Send("MSG " + keypadID + " " + message);
        }

        public void SendMsgBySerial(string serialNumber, string message)
        {
            Send("MSGSN " + serialNumber + " " + message);
        }

        private void Send(string line)
        {
            if (!Connected) return;
            try { writer.WriteLine(line); }
            catch (Exception ex) { Report(OnDebug, ex.Message); }
        }

        private void Receive(StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var fields = line.Split('|');
                    if (fields.Length == 3 && fields[0] == "ACK" && OnMessageAck != null)
                        OnMessageAck(BaseSerial, fields[2], int.Parse(fields[1]));
                    else if (fields.Length == 3 && fields[0] == "TIMEOUT" && OnKeypadMsgTimeout != null)
                        OnKeypadMsgTimeout(BaseSerial, fields[2], int.Parse(fields[1]));
                    else if (line.Length > 0)
                        votes.Enqueue(line);
                }
            }
            catch (Exception ex)
            {
                Report(OnDebug, ex.Message);
            }
            if (Connected)
                Report(OnError, "Socket error: An existing connection was forcibly closed by the remote host.");
        }

        private void Report(TextEventHandler handler, string data)
        {
            if (handler != null) handler(BaseSerial, data);
        }
    }
}
