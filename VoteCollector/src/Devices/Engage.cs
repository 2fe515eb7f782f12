namespace VoteCollector.Devices
{
    using System;
    using System.Diagnostics;
    using System.Linq;

    using log4net;
    using Voting;

    /// <summary>
    /// Represents a class for the EvdaRio Engage registration and voting device.
    /// </summary>
    internal class Engage : VotingDevice
    {
        private static readonly ILog log = LogManager.GetLogger("Engage");

        /// <summary>
        /// The broadcast stops after this many laps.
        /// </summary>
        private const int broadcastMax  = 5;
        private RF419Proxy rf419;
        private BaseConfiguration baseConfig;
        private VotingAppType appType;
        private bool submitKey, messaging, backlight;
        private int options;      
        private bool isBroadcasting;
        private int broadcastLap;
        private string defaultMessage, rejectedMessage;

        public override event EventHandler<KeypadDataReceivedEventArgs> KeypadDataReceived;

        public Engage(RF419Proxy proxy, string language, bool submitKey, bool messaging, bool backlight)
        {
            Name = "EvdaRio Engage";

            IsConnected = IsVoting = false;

            Language = language;
            this.submitKey = submitKey;
            this.messaging = messaging;
            this.backlight = backlight;

            defaultMessage  = language == "de" ? "Stimme abgegeben"  : "Vote submitted";
            rejectedMessage = language == "de" ? "Stimme abgelehnt" : "Vote rejected";

            rf419 = proxy;
            rf419.BaseIDReceived   += rf419_BaseIDReceived;
            rf419.BroadcastLap     += rf419_BroadcastLap;
            rf419.KeypadDataReceived += rf419_KeypadDataReceived;
        }

        /// <summary>
        /// Establishes a connection to a Engage base.
        /// </summary>
        /// <param name="hosts">Unused</param>
        public override bool? Connect(string hosts = null)
        {
            if (IsConnected == true)
            {
                return IsConnected;
            }

            log.Info("Searching for Engage bases.");

            string bases;
            // A result of zero means no base was found, and bases is not read in that case.
            if (rf419.FindBases(out bases) == 0)
            {
                IsConnected = false;
                log.Info("No Engage base found.");
                return IsConnected;
            }

            // Only the first serial in the comma-separated list is used.
            string baseSerial = bases.Split(',')[0];
            byte port = 1;
            // Connects with a keypad range of 0 to 0; PrepareVoting reconnects once the real range
            // is known.
            if (rf419.Connect(port, baseSerial, 0, 0))
            {
                IsConnected = true;
                log.Info("Connected to Engage base on port " + port + ".");

                baseConfig = new BaseConfiguration(port);
                baseConfig.Serial = baseSerial;
            }
            
            return IsConnected;
        }

        /// <summary>
        /// Close the connection to the Engage base.
        /// </summary>
        public override bool? Disconnect()
        {
            if (IsConnected == true)
            {
                StopBroadcasting();
                rf419.StopReceiver((byte)baseConfig.ID, true);
                rf419.Disconnect((byte)baseConfig.ID);
                baseConfig = null;

                ReadyToVote = false;
                IsConnected = false;
                log.Info("Disconnected from Engage.");
            }

            return IsConnected;
        }

        /// <summary>
        /// Authenticates the Engage.
        /// The id must correspond to the base's serial number.
        /// This method only works for a connected base.
        /// </summary>
        /// <param name="id">base's serial number</param>
        public override bool Authenticate(string id)
        {
            // An empty or null id always passes. Otherwise the base must be connected and its
            // serial must match.
            return string.IsNullOrEmpty(id) || (baseConfig != null && baseConfig.Serial == id);
        }

        /// <summary>
        /// Configures an Engage base and a range of keypads for voting.
        /// </summary>
        public override bool PrepareVoting(VotingAppType appType, int options, string data, int[] keypadRange)
        {
            if (IsConnected != true || IsVoting == true)
            {
                return false;
            }

            // Prompt broadcasting is stopped before the base may be reconnected below.
            StopBroadcasting();

            this.appType = appType;
            this.options = options;

            // Only the last three digits are kept, so 2015 becomes 15; the base is configured by
            // keypad number alone.
            int minKeypad = keypadRange[0] % 1000;
            int maxKeypad = keypadRange[1] % 1000;

            if (baseConfig.MinKeypad != minKeypad || baseConfig.MaxKeypad != maxKeypad)
            {
                ReadyToVote = false;

                baseConfig.MinKeypad = minKeypad;
                baseConfig.MaxKeypad = maxKeypad;

                // It cannot reconfigure the range without reconnecting the base.
                log.Debug("Reconnect Engage base to reconfigure.");
                // After a failed reconnect the device is left disconnected and baseConfig is null,
                // so Connect must be called again.
                rf419.Disconnect((byte)baseConfig.ID);            
                if (!rf419.Connect((byte)baseConfig.ID, baseConfig.Serial, 
                    baseConfig.MinKeypad, baseConfig.MaxKeypad))
                {
                    baseConfig = null;
                    IsConnected = false;
                    log.Error("Lost connection to Engage.");
                    return ReadyToVote;
                }
            }

            // Port 1 is used here, the same port Connect opens, and not baseConfig.ID.
            rf419.StopReceiver(1, true);
            rf419.Backlight(1, backlight);

            ReadyToVote = true;
            return ReadyToVote;
        }

        /// <summary>
        /// Enables revoting and launches the configured voting application on a configured Engage base.
        /// </summary>
        /// <returns>true on success, false on failure</returns>
        public override bool? StartVoting(bool revisable)
        {
            if (IsConnected == true && IsVoting == false && ReadyToVote)
            {
                switch (appType)
                {
                    case VotingAppType.YesNoAbstain:
                        // The base takes a locked flag, so revisable is inverted.
                        IsVoting = rf419.StartYNA((byte)baseConfig.ID, !revisable, submitKey, true, messaging);
                        break;
                    case VotingAppType.SingleDigit:
                        IsVoting = rf419.StartSingleDigit((byte)baseConfig.ID, (byte)options, !revisable, submitKey, messaging);
                        break;
                    case VotingAppType.MultiDigit:
                        // Multi-digit input is always started with 10 as its argument.
                        IsVoting = rf419.StartMultiDigit((byte)baseConfig.ID, 10, !revisable, messaging);
                        break;
                    case VotingAppType.SpeakerList:
                        // Speaker requests reuse the yes/no/abstain app with locking and the
                        // submit key turned off.
                        IsVoting = rf419.StartYNA((byte)baseConfig.ID, false, false, false, messaging);
                        break;
                    case VotingAppType.Ping:
                        IsVoting = rf419.StartPing((byte)baseConfig.ID);
                        break;
                }
            }
                        
            // Returns the current IsVoting, unchanged, when the preconditions fail or the app type
            // has no case.
            return IsVoting;
        }

        /// <summary>
        /// Stops voting on the Engage base.
        /// Must be called when the app is done.
        /// </summary>
        public override void StopVoting()
        {
            if (IsVoting == true)
            {
                rf419.StopReceiver((byte)baseConfig.ID, true);
                IsVoting = false;
            }
        }

        /// <summary>
        /// Sends a text to a keypad.
        /// Text can only be sent if the device is in messaging mode.
        /// </summary>
        public override void SendMessage(string text, int keypad)
        {
            if (messaging)
            {
                // A null text means the vote was rejected and an empty text means it was accepted;
                // both are replaced by the language-specific default texts.
                if (text == null)
                {
                    text = rejectedMessage;
                }
                else if(text == String.Empty)
                {
                    text = defaultMessage;
                }
                rf419.SendMessage((byte)baseConfig.ID, keypad, text);
            }
        }

        /// <summary>
        /// Sends a text to a set of keypads.
        /// Text can only be sent if the device is in messaging mode.
        /// </summary>
        public override int SendMessage(string text, int[] keypads)
        {
            // Sending to many keypads is not done; -1 is always returned.
            return -1;
        }
        
        /// <summary>
        /// This method clears all messages from the message queue.
        /// </summary>
        public override void ClearMessages()
        {
        }

        /// <summary>
        /// Ends device.
        /// </summary>
        public override void Close()
        {
            // Voting is stopped before the disconnect, and the handlers are detached last so that
            // events from the proxy no longer reach this instance.
            StopVoting();
            Disconnect();

            rf419.BaseIDReceived   -= rf419_BaseIDReceived;
            rf419.BroadcastLap     -= rf419_BroadcastLap;
            rf419.KeypadDataReceived -= rf419_KeypadDataReceived;
        }

        private void StartBroadcasting()
        {
            if (!isBroadcasting)
            {
                // Any broadcast still running on the base is stopped before the prompts in the
                // current language are sent.
                rf419.StopBroadcasting((byte)baseConfig.ID);
                if (Language == "de")
                {
                    rf419.BroadcastPrompts((byte)baseConfig.ID, "Sendet", "Empfangen", "Ja", "Nein", "Enthaltung", "Mit 'OK' senden");
                }
                else
                {
                    rf419.BroadcastPrompts((byte)baseConfig.ID, "Sending", "Received", "Yes", "No", "Abstain", "Press 'OK' to submit");
                }
                isBroadcasting = true;

                // The lap counter restarts, so each broadcast runs for broadcastMax laps.
                broadcastLap = 0;
            }
        }

        private void StopBroadcasting()
        {
            if (isBroadcasting)
            {
                rf419.StopBroadcasting((byte)baseConfig.ID);
                isBroadcasting = false;
            }
        }

        private void rf419_BaseIDReceived(object sender, RF419EventArgs e)
        {
            // Events for other ports, or while no base is connected, are ignored. Broadcasting
            // starts only while the base is not yet prepared for voting.
            if (baseConfig?.ID == e.Port)
            {
                baseConfig.Channel = e.Value;
                if (!ReadyToVote)
                {
                    StartBroadcasting();
                }
            }
        }

        private void rf419_BroadcastLap(object sender, RF419EventArgs e)
        {
            // Pre-increment: StopBroadcasting is called on the fifth lap.
            if (++broadcastLap == broadcastMax)
            {
                StopBroadcasting();
            }
        }

        private void rf419_KeypadDataReceived(object sender, KeypadDataReceivedEventArgs e)
        {
            // Keypad data from any port other than the configured base, or while no base is
            // connected, is dropped.
            if (e.TransponderID != baseConfig?.ID)
            {
                log.Error("Keypad data received from invalid port " + e.TransponderID);
                return;
            }

            if (KeypadDataReceived != null)
            {
                // The transponder ID is passed on as 0 and the keypad ID without a base prefix.
                KeypadDataReceived(this, new KeypadDataReceivedEventArgs(
                    0, e.KeypadID, e.SerialNumber, e.Value, e.TimeStamp, e.BatteryLevel));
            }
        }
    }
}
