/*
 * Drives one or more Reply Plus radio bases as a single voting device. Connect finds bases over
 * USB or takes a comma-separated host list, wraps each connected base in a Transponder, configures
 * it and locks its keypads. PrepareVoting gives each base its keypad range and picks the answer
 * mode and allowed keys; StartVoting unlocks those keys, and StopVoting or ClearMessages locks
 * them again. Each Transponder polls its base's vote buffer every 200 ms, drops repeated presses,
 * and raises the owner's KeypadDataReceived only while voting is on and the keypad is in range.
 * Keypads are keyed as base channel times 1000 plus keypad number, for votes and for the shared
 * message cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using ReplyPlusAPI;
using VoteCollector.Voting;
using log4net;
using log4net.Appender;
using log4net.Config;

namespace VoteCollector.Devices
{
    internal class ReplyPlus : VotingDevice
    {
        /// <summary>
        /// This array is handed to ValidateAPI on every control instance, in the constructor and
        /// again for each base in Connect.
        /// </summary>
        private readonly byte[] replyLicense = {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, //0 - 7
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, //8 - 15
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, //16 - 23
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00  //24 - 31  
        };

        public const int MAX_BASES = 31;
        /// <summary>
        /// Caps the last keypad number in PrepareVoting and sets each base's MaxKeypadsAllowed; the
        /// duplicate-press table has 501 slots so keypad numbers 0 to 500 index it directly.
        /// </summary>
        public const int MAX_KEYPAD = 500;
        private static readonly ILog log = LogManager.GetLogger("ReplyPlus");

        /// <summary>
        /// Created in the constructor so Version works before any connection; Connect replaces it
        /// with the control of the first base it accepts.
        /// </summary>
        private ReplyPlusAPIControl replyPlusDefaultDevice;

        /// <summary>
        /// One entry per connected base; Connect rejects a second base on an already used channel,
        /// so lookups by BaseChannel find at most one match.
        /// </summary>
        private List<Transponder> transponders;

        private ReplyPlusAPIControl.BasePowerLevel powerLevel = ReplyPlusAPIControl.BasePowerLevel.Middle;
        private ReplyPlusAPIControl.Band bandFilter;
        private bool keypadPowerKeyDisabled = true;
        private bool keypadBacklight = true;
        private ReplyPlusAPIControl.MnuAccess keypadMenuAccess;
        private ReplyPlusAPIControl.AnswerType keypadMode = ReplyPlusAPIControl.AnswerType.MultiDigit;
        /// <summary>
        /// Comma-separated keys unlocked by StartVoting; empty means all keys.
        /// </summary>
        private string keypadKeys = string.Empty;
        private VotingAppType appType;

        public string Version
        {
            get
            {
                return "WRS970 " + replyPlusDefaultDevice.ControlVersion;
            }
        }

        public override event EventHandler<LostConnectionEventArgs> LostConnectionChanged;
        public override event EventHandler<KeypadDataReceivedEventArgs> KeypadDataReceived;

        /// <summary>
        /// A power of -1 keeps the Middle default, and a band above 7 leaves bandFilter at its
        /// default enum value.
        /// </summary>
        public ReplyPlus(int power, uint band, bool keypadMenu, bool powerKeyDisabled, bool backlight)
        {
            Name = "Reply Plus";
            IsConnected = IsVoting = false;

            if (power != -1)
            {
                powerLevel = (ReplyPlusAPIControl.BasePowerLevel)power;
            }

            if (band <= 7)
            {
                bandFilter = (ReplyPlusAPIControl.Band)band;
            }
            keypadMenuAccess = keypadMenu ? ReplyPlusAPIControl.MnuAccess.All : ReplyPlusAPIControl.MnuAccess.None;
            keypadPowerKeyDisabled = powerKeyDisabled;
            keypadBacklight = backlight;

            replyPlusDefaultDevice = new ReplyPlusAPIControl();
            replyPlusDefaultDevice.ValidateAPI(replyLicense);
            transponders = new List<Transponder>();
        }

        /// <summary>
        /// Returns true at once if already connected; otherwise rebuilds the base list and returns
        /// true only if at least one base was connected and configured.
        /// </summary>
        public override bool? Connect(string hosts = null)
        {
            if (IsConnected == true)
            {
                return IsConnected;
            }

            transponders.Clear();

            string[] addr;
            // A null or empty host list means auto-discovery over USB; otherwise each entry is
            // "ip" or "ip:port".
            bool useUSB = string.IsNullOrEmpty(hosts);

            if (useUSB)
            {
                var availableBases = replyPlusDefaultDevice.GetAvailableBases();
                log.Info("Searched for bases on USB: " + availableBases);
                addr = availableBases.Split(',');
                // The base search returns one of two error texts instead of a list when nothing
                // usable is found, so only the first entry is checked.
                if (string.Compare(addr[0], "no device found", ignoreCase: true) == 0 || string.Compare(addr[0], "request for base settings failed!", ignoreCase: true) == 0)
                {
                    IsConnected = false;
                    log.Info("No Reply Plus bases found.");
                    return IsConnected;
                }
            }
            else
            {
                addr = hosts.Split(',');
            }

            foreach (var host in addr)
            {
                // Skips empty entries, such as those from a trailing comma.
                if (host.Length == 0)
                {
                    continue;
                }
                ReplyPlusAPIControl device;
                // The first base accepted becomes replyPlusDefaultDevice, so Version reports that
                // base's control; if a host fails, the next one again gets a fresh default
                // instance.
                if (transponders.Count == 0)
                {
                    replyPlusDefaultDevice = new ReplyPlusAPIControl();
                    device = replyPlusDefaultDevice;
                }
                else
                {
                    device = new ReplyPlusAPIControl();
                }

                device.ValidateAPI(replyLicense);

                if (useUSB)
                {
                    try
                    {
                        device.Connect(host);
                    }
                    catch (Exception e)
                    {
                        log.Error("Failed to connect base via USB. Transponder Error: " + e.Message);
                    }
                }
                else
                {
                    try
                    {
                        var hp = host.Split(':');
                        var ip = hp[0];
                        var port = hp.Length == 2 ? int.Parse(hp[1]) : 2101;
                        device.Connect(ip, port);
                    }
                    catch (Exception e)
                    {
                        log.Error("Failed to connect base via TCP. Transponder Error: " + e.Message);
                    }
                }

                if (device.Connected)
                {
                    // Base channels must be unique because PrepareVoting, SendMessage and the
                    // keypad keys all select a base by channel.
                    if (transponders.Count(t => t.Device.BaseChannel == device.BaseChannel) > 0)
                    {
                        log.Error(string.Format("Exclude base {0}. Channel {1} is already used.", device.BaseName, device.BaseChannel));
                        device.Disconnect();
                        continue;
                    }

                    var t = new Transponder(device, this);
                    try
                    {
                        // Configure runs with exceptions enabled, so any rejected setting throws
                        // here and the base is dropped and disconnected.
                        t.Configure();
                    }
                    catch (Exception e)
                    {
                        log.Error("Failed to configure transponder. " + e.Message);
                        t.Dispose();
                        device.Disconnect();
                        continue;
                    }
                    // After configuration, errors are reported through OnError events instead of
                    // exceptions, which Device_OnError uses to detect lost connections.
                    device.ExceptionsEnabled = false;
                    device.ErrorsEnabled = true;
                    // Overrides the PowerKeyDisabled = true that Configure applies, using the
                    // constructor setting.
                    device.PowerKeyDisabled = keypadPowerKeyDisabled;
                    // Keypads are initially locked up
                    t.SetVotingMode(ReplyPlusAPIControl.AnswerType.YesNoAbstain, "lock"); 
                    t.InitializeKeypadList();
                    transponders.Add(t);
                    log.Info(string.Format("Connected with base {0}, S/N={1}, Channel={2}, Version={3}, Keypads={4}",
                        t.Name, t.Serial, t.Channel, device.BaseVersion, t.KeypadRange));
                }
                else
                {
                    log.Error("Failed to connect to base '" + host + "'.");
                }
            }

            IsConnected = transponders.Count > 0;
            return IsConnected;
        }

        /// <summary>
        /// IsConnected is null while bases are being torn down and false afterwards; calling this
        /// when not connected returns the current value unchanged.
        /// </summary>
        public override bool? Disconnect()
        {
            if (IsConnected == true)
            {
                ReadyToVote = false;
                IsConnected = null;
                foreach (var t in transponders) {
                    if (t.Device.Connected) {
                        var serial = t.Serial;
                        t.Device.Disconnect();
                        log.Info("Disconnected from base " + serial);
                    }
                    t.Dispose();
                }
                transponders.Clear();
                IsConnected = false;
            }

            return IsConnected;
        }

        public override bool Authenticate(string id)
        {
            // An empty id is always accepted; otherwise the id must equal the serial of a
            // connected base.
            return string.IsNullOrEmpty(id) || transponders.Exists(t => t.Serial == id);
        }

        // int[] keypadRange - transponderID * 1000 + firstKeypad, transponderID * 1000 + lastKeypad
        public override bool PrepareVoting(VotingAppType appType, int options, string data, int[] keypadRange)
        {
            // Only allowed when connected and not voting; ReadyToVote keeps its last value in that
            // case.
            if (IsConnected != true || IsVoting == true)
            {
                return false;
            }

            // Entries come in pairs. For {2001, 2120}: channel 2, keypads 1 to 120. For a last
            // value of 2750, 750 is capped to 500.
            for (int i = 0; i < keypadRange.Length; i += 2) {
                int transponderID = keypadRange[i] / 1000;
                int first = keypadRange[i] % 1000;
                int last = Math.Min(keypadRange[i + 1] % 1000, MAX_KEYPAD);
                // With one base the channel part is ignored and that base is used; with several, a
                // pair whose channel matches no base is skipped.
                Transponder t = transponders.Count > 1 ? transponders.Find(item => item.Device.BaseChannel == transponderID) : transponders[0];
                if (t != null)
                {
                    // The keypad list is only rebuilt when the range actually changes.
                    if (t.KeypadLow != first || t.KeypadHigh != last)
                    {
                        t.KeypadLow = first;
                        t.KeypadHigh = last;
                        t.InitializeKeypadList();
                    }
                }
            }

            
            this.appType = appType;
            switch (appType)
            {
                case VotingAppType.YesNoAbstain:
                    keypadMode = ReplyPlusAPIControl.AnswerType.YesNoAbstain;
                    keypadKeys = "1,2,3";
                    ReadyToVote = true;
                    break;
                case VotingAppType.SingleDigit:
                    keypadMode = ReplyPlusAPIControl.AnswerType.YesNoAbstain;
                    // Takes the first options digits: options = 3 gives length 5, "1,2,3". Options
                    // below 1 or above 9 make Substring throw.
                    keypadKeys = "1,2,3,4,5,6,7,8,9".Substring(0, options * 2 - 1);
                    ReadyToVote = true;
                    break;
                case VotingAppType.MultiDigit:
                    keypadMode = ReplyPlusAPIControl.AnswerType.MultiDigit;
                    keypadKeys = string.Empty;
                    ReadyToVote = true;
                    break;
                case VotingAppType.SpeakerList:
                    keypadMode = ReplyPlusAPIControl.AnswerType.YesNoAbstain;
                    keypadKeys = "1,2";
                    ReadyToVote = true;
                    break;
                // Any other app type leaves ReadyToVote unchanged.
                default:
                    break;
            }

            return ReadyToVote;
        }

        // Unlock keys
        public override bool? StartVoting(bool revisable)
        {
            // Applies the mode and keys chosen by PrepareVoting to every connected base; keypad
            // data is only forwarded once IsVoting is true.
            if (IsConnected == true && IsVoting == false && ReadyToVote && transponders.Count > 0)
            {
                foreach (var t in transponders)
                {
                    if (t.Device.Connected)
                    {
                        t.SetVotingMode(keypadMode, keypadKeys);
                        t.Device.KeypadBacklight = keypadBacklight;
                    }
                }
                IsVoting = true;
            }

            return IsVoting;
        }

        public override void StopVoting()
        {
            if (IsVoting == true)
            {
                foreach (var t in transponders)
                {
                    if (t.Device.Connected)
                    {
                        // Relocking calls BeginQuestion again, which also clears the base's queued
                        // votes and resets the duplicate-press table.
                        t.SetVotingMode(ReplyPlusAPIControl.AnswerType.YesNoAbstain, "lock");
                        t.Device.KeypadBacklight = false;
                    }
                }
                IsVoting = false;
            }
        }

        // keypad = unknown for all keypads
        public override void SendMessage(string text, int keypad)
        {
        }

        // keypad ID = transponder ID * 1000 + keypad number
        // example: 1043 = transponder 1, keypad 43
        public override int SendMessage(string text, int[] keypads)
        {
            // Returns -1 with no bases, otherwise the number of messages handed to a base.
            if (transponders.Count == 0)
            {
                return -1;
            }
            if (keypadBacklight)
            {
                foreach (var t in transponders.Where(t => t.Device.Connected))
                {
                    t.Device.KeypadBacklight = true;
                }
            }
            int count = 0;
            // With one base the channel part of each id is ignored, so 1043 and 43 both address
            // keypad 43.
            if (transponders.Count == 1)
            {
                var t = transponders[0];
                foreach (var n in keypads)
                {
                    t.SendMessage(n % 1000, text);
                    count++;
                }
            }
            else
            {
                foreach (var kp in keypads)
                { 
                    // Ids whose channel matches no base are skipped and not counted.
                    var t = transponders.Find(item => item.Device.BaseChannel == kp / 1000);
                    if (t != null)
                    {
                        t.SendMessage(kp % 1000, text);
                        count++;
                    }
                }
            }

            return count;
        }


        /// <summary>
        /// Locks the keypads and turns off backlights even when no vote is running, without
        /// changing IsVoting.
        /// </summary>
        public override void ClearMessages()
        {
            msgCache.Clear();

                foreach (var t in transponders.Where(t => t.Device.Connected))
                {
                    t.SetVotingMode(ReplyPlusAPIControl.AnswerType.YesNoAbstain, "lock");
                    t.Device.KeypadBacklight = false;
                }
            
        }

        public override void Close()
        {
            // Stopping first relocks the keypads while the bases are still connected.
            StopVoting();
            Disconnect();
        }

        /// <summary>
        /// Wraps one base control: owns its polling timer and event subscriptions, which Dispose
        /// must release before the base is dropped.
        /// </summary>
        private class Transponder
        {
            private const string allKeys = "1,2,3,4,5,6,7,8,9,0,SYM";
            private DispatcherTimer timer;

            private ReplyPlus owner;

            public readonly ReplyPlusAPIControl Device;

            public string Name
            {
                get
                {
                    // Trailing NUL characters are trimmed from the base name.
                    return Device.BaseName == null ? string.Empty : Device.BaseName.TrimEnd("\0".ToCharArray());
                }
            }

            public string Serial
            {
                get
                {
                    return Device.BaseSerial;
                }
            }

            public string Channel
            {
                get
                {
                    return Device.BaseChannel.ToString();
                }
            }

            public string KeypadRange
            {
                get
                {
                    return KeypadLow > 0 ? KeypadLow.ToString() + "-" + KeypadHigh.ToString() : string.Empty;
                }
            }

            public int KeypadCount
            {
                get
                {
                    // A KeypadHigh of 0 means no keypads are assigned; KeypadRange likewise shows
                    // nothing when KeypadLow is 0.
                    return KeypadHigh == 0 ? 0 : KeypadHigh - KeypadLow + 1;
                }
            }

            public int KeypadLow = 1;
            public int KeypadHigh = ReplyPlus.MAX_KEYPAD;

            ReplyPlusAPIControl.AnswerType votingMode;

            public bool IsKeypadAuthorized(int keypadID)
            {
                return keypadID >= KeypadLow && keypadID <= KeypadHigh;
            }

            bool lostConnection;
            public bool LostConnection
            {
                get
                {
                    return lostConnection;
                }
                // Every assignment raises the owner's LostConnectionChanged with this transponder
                // as sender and the base channel, even if the value is unchanged.
                protected set
                {
                    lostConnection = value;
                    if (owner.LostConnectionChanged != null)
                    {
                        owner.LostConnectionChanged(this, new LostConnectionEventArgs(value, Device.BaseChannel));
                    }
                }
            }

            public Transponder(ReplyPlusAPIControl device, ReplyPlus owner)
            {
                Device = device;
                this.owner = owner;
                // A DispatcherTimer ticks on the dispatcher thread that created it, so vote
                // handling and the raised events run on that thread.
                timer = new DispatcherTimer(DispatcherPriority.Normal);
                timer.Interval = new TimeSpan(0, 0, 0, 0, 200);
                timer.Tick += timer_Tick;
                timer.Start();

                Device.OnMessageAck += Device_OnMessageAck;
                Device.OnKeypadMsgTimeout += Device_OnKeypadMsgTimeout;
                Device.OnError += Device_OnError;
                Device.OnDebug += Device_OnDebug;
            }

            public void Dispose()
            {
                timer.Stop();
                Device.OnMessageAck -= Device_OnMessageAck;
                Device.OnKeypadMsgTimeout -= Device_OnKeypadMsgTimeout;
                Device.OnError -= Device_OnError;
                Device.OnDebug -= Device_OnDebug;
            }

            /// <summary>
            /// Does nothing for a disconnected base; otherwise marks the connection as alive and
            /// writes the fixed base settings along with the owner's power level, band filter and
            /// menu access.
            /// </summary>
            public void Configure()
            {
                if (!Device.Connected) {
                    return;
                }
                LostConnection = false;
                Device.ExceptionsEnabled = true;
                Device.ErrorsEnabled = false;
                Device.DebugEnabled = false;
                Device.AddressMode = ReplyPlusAPIControl.AddrMode.Dynamic;
                Device.PowerLevel = owner.powerLevel;
                Device.AvoidWifi = owner.bandFilter;
                Device.KeypadLoginEnabled = false;
                Device.Authentication = false;
                Device.MaxKeypadsAllowed = MAX_KEYPAD;
                Device.MenuAccess = owner.keypadMenuAccess;
                Device.KeypadBacklightOpMethod = ReplyPlusAPIControl.OpMethod.Voting;
                Device.KeypadBacklightOnTimer = ReplyPlusAPIControl.OnTimer.Seconds20;
                Device.KeypadBacklight = false;
                Device.ReceiveArrowOnAnyBase = false;
                Device.AutoConnect = false;
                Device.KeypadsOutOfRange = false;
                Device.KeyLockFeedback = true;
                Device.SecureLogin = false;
                Device.KeypadHideVote = false;
                Device.KeypadAlertEnabled = false;
                Device.ShowSending = true;
                Device.ShowReceived = false;
                Device.MsgAckEnabled = true;
                Device.PowerKeyDisabled = true;
                Device.KeypadsPowerDown = false;
                Device.PingTimer = ReplyPlusAPIControl.PngTimer.Sec50;
            }

            /// <summary>
            /// Registers keypads from KeypadLow in steps of 100 plus KeypadHigh itself: for 1 to
            /// 500 it adds 1, 101, 201, 301, 401 and 500.
            /// </summary>
            public void InitializeKeypadList()
            {
                Device.ClearKeypadList();

                if (KeypadHigh == 0) {
                    return;
                }

                string group = "0"; // Without group

                for (int i = KeypadLow; i < KeypadHigh; i += 100 )
                {
                    Device.AddKeypad(group, i, false);
                }
                Device.AddKeypad(group, KeypadHigh, false); // Last keypad
                log.Info(string.Format("Polling range for base channel {0}: {1}-{2}", Device.BaseChannel, KeypadLow, KeypadHigh));

                log.Debug("Keypad list count: " + Device.KeypadListCount);
            }

            // Unlock keys
            public void SetVotingMode(ReplyPlusAPIControl.AnswerType mode, string keys)
            {
                // "lock" is a marker value that locks every key; any other string unlocks those
                // keys, and an empty string unlocks all keys.
                if (keys == "lock")
                {
                    Device.LockKeys(allKeys);
                }
                else
                {
                    Device.UnlockKeys(keys.Length > 0 ? keys : allKeys);
                }

                Device.ClearDataBuffer(); // Discard all Queued Keypad Votes   
                try
                {
                    // votingMode changes only if BeginQuestion succeeds, so a failure keeps the
                    // old mode for decoding votes.
                    Device.BeginQuestion(1, mode);
                    votingMode = mode;
                }
                catch (Exception e)
                {
                    log.Error("Transponder Error: " + e.Message);
                }

                // Starting each question with a fresh table means a press from the previous
                // question is never treated as a duplicate.
                dataReceivedTime = new int[501];
            }

            public void SendMessage(string serialNumber, string message)
            {
                log.Debug("Sending '" + message + "' to " + serialNumber);
                Device.SendMsgBySerial(serialNumber, message);
            }

            
            public void SendMessage(int keypadID, string message)
            {
                log.Debug("Sending '" + message + "' to " + keypadID);
                // The cache key matches the one built by the ack and timeout handlers, so replies
                // are paired with this message.
                int key = Device.BaseChannel * 1000 + keypadID;
                Device.SendMsgByID(keypadID, message);
                owner.msgCache.Add(key, null, message);
            }

            void Device_OnKeypadDataReceived(string serialNumber, int keypadID, int timeStamp, string version,
                int batteryLevel, string value)
            {

                log.Debug(string.Format("Device_OnKeypadDataReceived Base={0}, Keypad={1}, S/N={2}, Value={3}, Time={4}",
                    Device.BaseChannel, keypadID, serialNumber, value, timeStamp));

                // A zero timestamp, as set for SequenceDigit votes, skips duplicate filtering.
                // Keypad ids beyond the table are not filtered either.
                if (timeStamp > 0 && keypadID < dataReceivedTime.Length)
                {
                    // Presses within 50 timestamp units of the last accepted one are dropped:
                    // after 95950, a press at 95990 is ignored and one at 96001 is accepted.
                    if (timeStamp <= dataReceivedTime[keypadID] + 50)
                    {
                        log.Warn("Ignored redundant data from " + serialNumber);
                        return;
                    }
                    dataReceivedTime[keypadID] = timeStamp;
                }

                // Data is forwarded only while voting, and only from keypads inside this base's
                // range; other presses are discarded after the duplicate check.
                if (owner.IsVoting == true && IsKeypadAuthorized(keypadID) && owner.KeypadDataReceived != null)
                {
                    owner.KeypadDataReceived(this, new KeypadDataReceivedEventArgs(Device.BaseChannel, keypadID, serialNumber,
                        value, timeStamp, batteryLevel));
                }
            }

            void Device_OnMessageAck(string baseSerial, string serialNumber, int keypadID)
            {
                log.Debug("Received message acknowledge for keypad " + keypadID + ", " + serialNumber);
                int key = Device.BaseChannel * 1000 + keypadID;
                owner.msgCache.Acknowledge(key, serialNumber);
            }

            // message not being delivered, no ack received within timeout limit - keypad not found
            void Device_OnKeypadMsgTimeout(string baseSerial, string serialNumber, int keypadID)
            {
                log.Debug("Received message timeout for keypad " + keypadID + ", " + serialNumber);
                int key = Device.BaseChannel * 1000 + keypadID;
                // The cache returns text to resend, or null to stop; each resend caches the
                // message again, so retries go on until the cache stops returning text.
                string text = owner.msgCache.Timeout(key, serialNumber);
                if (text != null)
                {
                    SendMessage(keypadID, text);
                }
            }

            void Device_OnError(string baseSerial, string data)
            {
                // Messages longer than 14 characters are logged without their first 14 characters.
                int index = data.Length > 14 ? 14 : 0;
                log.Error(baseSerial + ": " + data.Substring(index));

                bool usbLost = false;
                bool commTimeout = false;
                // LostConnection is raised only on the first USB-lost or no-response error, so
                // listeners are not told again for repeated errors.
                if (!LostConnection)
                {
                    usbLost = data.Contains("USB Connection lost"); // Lost cable with base
                    commTimeout = data.Contains("No response from base"); // Lost internet connection with base
                    if (usbLost || commTimeout)
                    {
                        LostConnection = true;
                    }
                }

                if (Device.Connected) // Disconnect the device if no response from base or APP watch dog signal
                {
                    // A base is disconnected only for a lost USB cable or a closed socket; a base
                    // that stops responding stays connected and is only flagged as lost.
                    if (usbLost || data.Contains("connection was forcibly closed"))
                    {
                        if (!LostConnection) LostConnection = true;
                        Device.Disconnect();
                        log.Info("Disconnected from base " + baseSerial);
                    }
                }
            }

            void Device_OnDebug(string baseSerial, string data)
            {
                if (data != null && data.Length > 0)
                {
                    log.Debug(data);
                }
            }

            int[] dataReceivedTime;

            // Check buffered votes every 200ms
            void timer_Tick(object sender, EventArgs e)
            {
                if (Device.NumberOfKeypadVotes > 0)
                {
                    log.Debug("Timer event. " + Device.NumberOfKeypadVotes + " keypad votes on " + Device.BaseSerial);
                }
                // Drains the whole buffer on each tick; a vote that fails to parse is logged and
                // the loop goes on with the next.
                while (Device.NumberOfKeypadVotes > 0)
                {
                    string vote = Device.GetNextKeypadVote();
                    //34400900741|1007|95950|00|59|6|
                    log.Debug("Received vote " + vote + " on " + Device.BaseSerial);
                    log.Debug("Keypad list count: " + Device.KeypadListCount);
                    // Fields, as passed below: 0 keypad serial, 1 keypad id, 2 timestamp, 3
                    // version, 4 battery level, 5 value.
                    string[] fields = vote.Split('|');
                    try
                    {
                        int timeStamp = int.Parse(fields[2]);
                        string value = fields[5];
                        if(votingMode == ReplyPlusAPIControl.AnswerType.SequenceDigit) {
                            // Shifts the single received character by 60 and then by '1', so a
                            // character with code 61 becomes "2".
                            value = new String((char)(char.Parse(value) - 60 + '1'), 1);
                            timeStamp = 0; // Sequence digit grading does not use timeStamp data
                        }
                        Device_OnKeypadDataReceived(fields[0], int.Parse(fields[1]),
                                    timeStamp, fields[3], int.Parse(fields[4]), value);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Received invalid vote '" + vote + "'. " + ex.Message);
                    }
                }
            }
        }
    }
}
