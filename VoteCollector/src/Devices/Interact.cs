#region Auto-generated using statements and namespace declaration
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using ReplyInteract;
using Vote = ReplyInteract.Vote;
using VoteCollector.Voting;
#endregion Auto-generated using statements and namespace declaration
namespace VoteCollector.Devices
{
	// Interact specific vote collector class.
	class Interact : VotingDevice
	{
		#region Private fields
		// Log4Net logging
		readonly static log4net.ILog log = log4net.LogManager.GetLogger("Interact");
		// Connection mode
		private int connMode;
		// Base count for connecting
		private int baseCount;
		// IP address array sent from configuration
		private string[] address;
		// Base IDs to connect to.
		private string baseIDs;
		// IP addresses to connect to.
		private string baseIP;
		// Key language
		private int keyLanguage;
		// Interact connection class
		private BaseConnection baseConnection;
		// Interact keypad management class
		private BaseManage baseManager;
		// Current app type
		private VotingAppType appType;
		// Voting app reference
		private object application;
		// Message pager reference
		private Message message;
		// Control key state
		private bool submitKey;
		// Power level for range control
		private int power;
		// Abstains mapped to 2 & 3
		private bool twoAbstains;
		// Keypad type 1 (old)
		private bool legacyKeypads;
		// Voting choice options
		private int options;
		// Voting data
		private string data;
		// Numerical ballots
		private Dictionary<int, Dictionary<int, int>> numericBallots;
		// Named ballots
		private Dictionary<int, SortedSet<int>> namedBallots;
		// Searching state
		private bool searching;
		// Connecting cancelled by Disconnect
		private bool canceled;
		// Event raised when bases are all online or time out
		private AutoResetEvent baseOnLineEvent;
		// Event raised when base configuration has been completed
		private AutoResetEvent baseConfigEvent;
		// Execution time for local processing rate
		private Stopwatch stopWatch;
		#endregion Private fields

		#region Event handlers
		/// <summary>
		/// Event triggered when connection changes to or from lost connection. Aplies only to VWI.
		/// </summary>
		public override event EventHandler<LostConnectionEventArgs> LostConnectionChanged;
		/// <summary>
		/// Event triggered when data is received from the voting data collector.
		/// </summary>
		public override event EventHandler<KeypadDataReceivedEventArgs> KeypadDataReceived;
		#endregion Event handlers

		#region Public interface
		/// <summary>
		/// Creates the Interact driver, disconnected, with its connection and keypad management.
		/// </summary>
		/// <param name="language">Two-letter language of the keypads</param>
		/// <param name="submitKey">Votes are sent with the submit key</param>
		/// <param name="power">Power level of the bases, -1 keeps each base's level</param>
		/// <param name="twoAbstains">Abstains mapped to 2 & 3</param>
		/// <param name="legacyKeypads">Keypad type 1 (old)</param>
		public Interact(string language, bool submitKey, int power, bool twoAbstains, bool legacyKeypads)
		{
			Name = "EvdaRio Interact";
			IsConnected = IsVoting = false;
			Language = language;
			keyLanguage = language == "de" ? 1 : 0;
			this.submitKey = submitKey;
			this.power = power;
			this.twoAbstains = twoAbstains;
			this.legacyKeypads = legacyKeypads;
			BaseLimit = 16;
			KeypadLimit = 999;

			bases = new Dictionary<int, BaseConfiguration>();
			baseOnLineEvent = new AutoResetEvent(false);
			baseConfigEvent = new AutoResetEvent(false);
			baseConnection = new BaseConnection();
			baseConnection.BaseOnLine += baseConnection_BaseOnLine;
			baseManager = new BaseManage();
			baseManager.BaseConnection = baseConnection;
			baseManager.BaseModelInfo += baseManager_BaseModelInfo;
			baseManager.BaseModelInfoEx += baseManager_BaseModelInfoEx;
			baseManager.BaseConfig += baseManager_BaseConfig;
			baseManager.KeyLanguage += baseManager_KeyLanguage;
			baseManager.BasicFeature += baseManager_BasicFeature;
		}

		/// <summary>
		/// Automatically connects with the first Interact base, or connect 
		/// to Interact db base station IP addresses separated by a comma and any spaces.
		/// If connection fails, checks and sets IsConnected property and reports "Connecting failed", 
		/// else  updates Bases list until IsConnected property is set to true or false.
		/// </summary>
		/// <param name="hosts">Connect IP address</param>
		/// <returns>Vote collector connection state</returns>
		public override bool? Connect(string hosts)
		{
			// Only a fully disconnected collector starts a new search, so a connect already in
			// progress (null) or done (true) returns its current state unchanged.
			if (IsConnected == false)
			{
				// Null marks "connecting" until the background thread settles it to true or false;
				// the base event handler uses this to tell first discovery from a reconnect.
				IsConnected = null;
				canceled = false;

				if (string.IsNullOrEmpty(hosts))
				{
					// Auto discovery for single base
					connMode = 1;
					// With no hosts, every base ID from 1 to BaseLimit is probed.
					baseCount = BaseLimit;
					baseConnection.BaseIP = null;
				}
				else
				{
					// Network discovery
					connMode = 2;
					// Each comma-separated entry is one base, and its position gives the base ID:
					// the first address is base 1, the second base 2, and so on.
					address = hosts.Split(',');
					baseCount = address.Length;
					baseConnection.BaseIP = hosts;
				}

				// Discovery waits up to 10 s plus 24 s, so it runs off the caller's thread and
				// Connect returns null at once.
				Thread thread = new Thread(new ThreadStart(Connecting));
				thread.Start();
			}
			return IsConnected;
		}


		/// <summary>
		/// Disconnects from voting device. Updates IsConnected property.
		/// </summary>
		/// <returns>Vote collector connection state</returns>
		public override bool? Disconnect()
		{
			if (IsConnected != false)
			{
				// Cancel device search or readout.
				canceled = true;
				baseOnLineEvent.Set();
				// Both waits are released so a pending search or configuration in Connecting gives
				// up at once instead of running out its timeout.
				baseConfigEvent.Set();

				// Wait for exclusive access to begin disconnect. 
				activeEvent.WaitOne(30000);

				// If we have an established connection, disconnect it.
				if (IsConnected == true)
				{
					log.Debug("Closing Interact connections.");
					bases.Clear();
					baseConnection.Close();

					// Drops the base ID suffix that Connecting appended to the name.
					Name = "EvdaRio Interact";

					IsConnected = ReadyToVote = false;
					log.Info("Disconnected from Interact.");
				}
			}
			return IsConnected;
		}


		/// <summary>
		/// Authenticates the connected voting device by ID.
		/// </summary>
		/// <param name="id">Vote device ID number</param>
		/// <returns>Returns true, when empty or if found in the device vote station list</returns>
		public override bool Authenticate(string id)
		{
			// An empty ID is accepted without checking any base.
			if (string.IsNullOrEmpty(id)) { return true; }
			foreach (BaseConfiguration item in bases.Values)
			{
				if (item.Serial == id) { return true; }
			}
			return false;
		}


		/// <summary>
		/// Prepares vote collector for voting on a named range of keypads, e.g. 1001-1050.
		/// </summary>
		/// <param name="appType">Type of voting app (<see cref="VotingAppType"/>)</param>
		/// <param name="options">Flags to set decimal place, trailing zeros or bar chart</param>
		/// <param name="data">Voting data, such as 4 YNA, Hello World!, #s: 1-20 (any max)</param>
		/// <param name="keypadRange">Pairs of keypad range values in a string array</param>
		/// <returns>True, when vote collector is connected and properly configured for voting</returns>
		public override bool PrepareVoting(VotingAppType appType, int options, string data, int[] keypadRange)
		{
			// Preparation needs a finished connection; null (still connecting) is refused as well.
			if (IsConnected != true) { return false; }
			if (IsVoting == true) { return false; }

			this.appType = appType;
			this.options = options;
			this.data = data;
			application = null;

			ReadyToVote = false;
			Thread thread = new Thread(new ParameterizedThreadStart(Preparing));
			// Base configuration waits on hardware replies, so it runs on its own thread;
			// ReadyToVote turns true only when every range is set.
			thread.Start(keypadRange);
			return true;
		}


		/// <summary>
		/// Starts the voting application of the prepared type.
		/// </summary>
		/// <param name="revisable">Keypads may revise their vote</param>
		/// <returns>Voting state</returns>
		public override bool? StartVoting(bool revisable)
		{
			if (IsConnected == true && ReadyToVote && IsVoting == false)
			{
				// Key handlers read both, so they are set before the application starts.
				message = new Message();
				message.BaseConnection = baseConnection;
				stopWatch = Stopwatch.StartNew();
				switch (appType)
				{
					case VotingAppType.YesNoAbstain:
					case VotingAppType.SpeakerList:
						if (legacyKeypads)
						{
							Vote vote = new Vote();
							vote.BaseConnection = baseConnection;
							vote.KeyStatus += Vote_KeyStatus;
							vote.Start(options, revisable);
							application = vote;
						}
						else
						{
							TrueFalse trueFalse = new TrueFalse();
							trueFalse.BaseConnection = baseConnection;
							trueFalse.KeyStatus += TrueFalse_KeyStatus;
							trueFalse.Start(options, revisable);
							application = trueFalse;
						}
						break;
					case VotingAppType.SingleDigit:
						Choices choices = new Choices();
						choices.BaseConnection = baseConnection;
						choices.KeyStatus += Choices_KeyStatus;
						choices.Start(options, revisable);
						application = choices;
						break;
					case VotingAppType.MultiDigit:
						Number number = new Number();
						number.BaseConnection = baseConnection;
						number.KeyStatus += Number_KeyStatus;
						number.Start(options, revisable);
						application = number;
						break;
					case VotingAppType.NumericElection:
					case VotingAppType.NamedElection:
						Election election = new Election();
						election.BaseConnection = baseConnection;
						if (appType == VotingAppType.NumericElection)
						{
							numericBallots = new Dictionary<int, Dictionary<int, int>>();
							election.KeyStatus += NumericElection_KeyStatus;
						}
						else
						{
							namedBallots = new Dictionary<int, SortedSet<int>>();
							election.KeyStatus += NamedElection_KeyStatus;
						}
						election.Start(options, data, revisable);
						application = election;
						break;
					case VotingAppType.CandidateList:
						Election download = new Election();
						download.BaseConnection = baseConnection;
						download.DataDownload += Election_DataDownload;
						download.StartDownload(data);
						application = download;
						break;
					default:
						// No application here for this type (Ping).
						return IsVoting;
				}
				IsVoting = true;
			}
			return IsVoting;
		}


		/// <summary>
		/// Stops voting on current voting application.
		/// </summary>
		public override void StopVoting()
		{
			if (IsVoting == true)
			{
				switch (appType)
				{
					case VotingAppType.YesNoAbstain:
					case VotingAppType.SpeakerList:
						// Yes/no voting runs under a different application class for legacy
						// keypads, so the cast must match the one that was started.
						if (legacyKeypads)
							((Vote)application).Stop();
						else
							((TrueFalse)application).Stop();
						break;
					case VotingAppType.SingleDigit:
						((Choices)application).Stop();
						break;
					case VotingAppType.MultiDigit:
						((Number)application).Stop();
						break;
					case VotingAppType.NumericElection:
						((Election)application).Stop();
						// Ballot maps are dropped with the election; the election key handlers
						// read them, so they must be rebuilt before another election starts.
						numericBallots = null;
						break;
					case VotingAppType.NamedElection:
						((Election)application).Stop();
						namedBallots = null;
						break;
					case VotingAppType.CandidateList:
						((Election)application).StopDownload();
						break;
				}
				if (stopWatch != null)
				{
					stopWatch.Stop();
					stopWatch = null;
				}
				// Resets the connection's encoding to zero for the next application.
				baseConnection.DeviceEncoding = 0;
				appType = VotingAppType.None;
				message = null;
				IsVoting = false;
			}
		}


		/// <summary>
		/// Sends a message to a single keypad.
		/// </summary>
		/// <param name="text">Message text</param>
		/// <param name="keypad">Unique keypad number, combines transponder ID for a non-zero base ID</param>
		public override void SendMessage(string text, int keypad)
		{
			if (message != null) { message.Display(keypad, text); }
		}


		/// <summary>
		/// Sends a message to multiple keypads.
		/// </summary>
		/// <param name="text">Message text</param>
		/// <param name="keypads">Array of keypad numbers</param>
		/// <returns>Message ID being used to track errors</returns>
		public override int SendMessage(string text, int[] keypads)
		{
			return -1;
		}


		/// <summary>
		/// Clears the message on all keypads.
		/// </summary>
		public override void ClearMessages()
		{
		}

		/// <summary>
		/// Disconnects the voting device before application exits.
		/// </summary>
		public override void Close()
		{
			// Stop voting in case we didn't do that
			StopVoting();
			Disconnect();
		}
		#endregion Public interface

		#region Private methods
		/// <summary>
		/// Searches for bases, then connects to and configures each base found.
		/// </summary>
		private void Connecting()
		{
			// Discovery adds to these strings, so they start empty on every attempt.
			baseIDs = baseIP = string.Empty;
			baseOnLineEvent.Reset();
			log.Info("Searching for Interact bases 1-" + baseCount);
			searching = true;
			baseConnection.Open(connMode, "1-" + baseCount);
			// Returns when the last base reports or after 10 s; if searching is still true then,
			// the search timed out or was cancelled.
			baseOnLineEvent.WaitOne(10000);
			if (searching || baseIDs.Length == 0)
			{
				log.Info(searching ? "Canceled searching for Interact bases." : "Unable to connect to Interact. No bases detected.");
				searching = false;
				IsConnected = false;
				baseConnection.Close();
				return;
			}
			// The search connection is closed and reopened on only the bases that answered.
			baseConnection.Close();
			baseConfigEvent.Reset();
			log.Debug("Connecting to Interact bases " + baseIDs + " " + baseIP);
			baseConnection.BaseIP = baseIP;
			baseConnection.Open(connMode, baseIDs);
			// Set by the BaseConfig reply of the last base added, or by Disconnect to cancel; 24 s
			// is allowed for every base to report.
			if (!baseConfigEvent.WaitOne(24000) || canceled)
			{
				baseConnection.Close();
				bases.Clear();
				IsConnected = false;
				log.Warn("Unable to connect to Interact bases " + baseIDs + ". Bases have been removed.");
				return;
			}
			foreach (int baseID in bases.Keys)
			{
				baseConfigEvent.Reset();
				baseManager.SetKeyLanguage(baseID, keyLanguage);
				// Each setting waits up to 500 ms for its reply before the next one, so commands
				// to a base are never sent at the same time.
				baseConfigEvent.WaitOne(500);
				baseConfigEvent.Reset();
				// The last argument reverses submitKey: 0 when the submit key is on, 1 when it is
				// off.
				baseManager.SetBasicFeature(baseID, 0, 255, 2, 0, submitKey ? 0 : 1);
				baseConfigEvent.WaitOne(500);
			}
			Name = "EvdaRio Interact " + baseIDs;
			IsConnected = true;
			log.Info("Connected to Interact bases " + baseIDs + " " + baseIP + ".");
		}

		/// <summary>
		/// Configures the keypad range and power level of each base before voting.
		/// </summary>
		/// <param name="data">Pairs of keypad range values in an integer array</param>
		private void Preparing(object data)
		{
			int[] keypadRange = (int[])data;
			int minKeypad = int.MaxValue;
			int maxKeypad = 0;
			baseManager.BaseConnection = baseConnection;
			for (int index = 0; index < keypadRange.Length; index += 2)
			{
				int baseID;
				BaseConfiguration item;
				// Numbers below 1000 on a single base are plain keypad numbers, and all pairs are
				// merged into one range; 5-20 and 30-40 configure keypads 5 to 40.
				if (keypadRange.Min() < 1000 && bases.Count == 1)
				{
					// Single base with plain keypad numbers
					item = bases.Values.First();
					baseID = item.ID;
					minKeypad = Math.Min(Math.Max(keypadRange[index], 1), minKeypad);
					maxKeypad = Math.Max(keypadRange[index + 1], maxKeypad);
				}
				else
				{
					// Base ID combined with keypad number
					baseID = keypadRange[index] / 1000;
					bases.TryGetValue(baseID, out item);
					minKeypad = Math.Max(keypadRange[index] % 1000, 1);
					maxKeypad = Math.Min(keypadRange[index + 1] % 1000, KeypadLimit);
				}
				if (item != null)
				{
					// A base is only reconfigured when its range or power differs; a power of -1
					// keeps each base's current level.
					if (item.MinKeypad != minKeypad || item.MaxKeypad != maxKeypad || (power != -1 && power != item.PowerLevel))
					{
						log.Debug("Configure base " + baseID);
						baseConfigEvent.Reset();
						baseManager.SetConfig(baseID, baseID, item.Channel, minKeypad, maxKeypad, power != -1 ? power : item.PowerLevel);
						// One base that doesn't confirm within 1 s ends preparation and leaves
						// ReadyToVote false.
						if (!baseConfigEvent.WaitOne(1000))
						{
							log.Error("Failed to prepare voting for Interact. Could not configure base.");
							return;
						}
						log.Info("Base " + baseID + " configured.");
					}
				}
			}
			ReadyToVote = true;
		}

		/// <summary>
		/// Parses a candidate number from base tag.
		/// </summary>
		/// <param name="baseTag">String to parse number from.</param>
		/// <returns>An integer result from parsing.</returns>
		private int TryParseBaseTag(string baseTag)
		{
			int value;
			// Anything that is not a number from 1 to BaseLimit gives 0, and callers drop keys
			// with base 0.
			return int.TryParse(baseTag, out value) && value >= 1 && value <= BaseLimit ? value : 0;
		}
		#endregion Private methods

		#region Interact event handlers
		void baseConnection_BaseOnLine(int baseID, int baseState)
		{
			log.Debug("BaseOnLine: " + baseID + ", " + baseState);
			if (searching)
			{
				if (baseState == 1)
				{
					baseIDs += baseID + ",";
					if (connMode == 2)
						baseIP += address[baseID - 1] + ",";
				}
				// The search ends when base 0 or the highest probed ID reports, even if that base
				// is offline.
				if (baseID == 0 || baseID == baseCount)
				{
					baseIDs = baseIDs.TrimEnd(',');
					baseIP = baseIP.TrimEnd(',');
					searching = false;
					baseOnLineEvent.Set();
				}
			}
			else
			{
				BaseConfiguration item;
				if (baseState == 1)
				{
					// Null means the initial connect, so each online base is registered and its
					// model and configuration are asked for.
					if (IsConnected == null)
					{
						bases.Add(baseID, new BaseConfiguration(baseID));
						baseManager.BaseConnection = baseConnection;
						baseManager.GetModelInfo(baseID);
						baseManager.GetConfig(baseID);
					}
					else if (IsConnected == true)
					{
						log.Warn("Reconnected to Interact base " + baseID + ".");
						if (bases.TryGetValue(baseID, out item))
						{
							item.Connected = true;
							item.LostConnection = false;
							if (LostConnectionChanged != null)
							{
								LostConnectionChanged(this, new LostConnectionEventArgs(item.LostConnection, item.ID));
							}
						}
					}
				}
				else if (baseState == 0)
				{
					if (IsConnected == true)
					{
						if (bases.TryGetValue(baseID, out item))
						{
							if (item.Connected)
							{
								log.Error("Lost connection to Interact base " + baseID + ".");
								item.Connected = false;
								item.LostConnection = true;
								if (LostConnectionChanged != null)
								{
									LostConnectionChanged(this, new LostConnectionEventArgs(item.LostConnection, item.ID));
								}
							}
						}
						else
						{
							log.Info("Disconnected from Interact base " + baseID + ".");
						}
					}
				}
			}
		}
		
		void baseManager_KeyLanguage(int baseID, int language)
		{
			log.Info(string.Format("KeyLanguage: {0}, {1}", baseID, language));
			baseConfigEvent.Set();
		}

		void baseManager_BasicFeature(int baseID, int keyReportMode, int keyOffTime, int backLightMode, int buzzerMode, int commitMode)
		{
			log.Info(string.Format("BasicFeature: {0}, {1}, {2}, {3}, {4}, {5}", baseID, keyReportMode, keyOffTime, backLightMode, buzzerMode, commitMode));
			baseConfigEvent.Set();
		}

		void baseManager_BaseConfig(int baseID, int baseChannel, int keyIDMin, int keyIDMax, int rfPower)
		{
			log.Info(string.Format("BaseConfig: {0}, {1}, {2}, {3}, {4}", baseID, baseChannel, keyIDMin, keyIDMax, rfPower));
			BaseConfiguration result;
			if (bases.TryGetValue(baseID, out result))
			{
				result.Channel = baseChannel;
				result.MinKeypad = keyIDMin;
				result.MaxKeypad = keyIDMax;
				result.PowerLevel = rfPower;
				result.Connected = true;
			}
			// While connecting, only the reply of the last added base releases Connecting; once
			// connected, each reply releases a Preparing wait.
			if (IsConnected == true || (bases.Count > 0 && baseID == bases.Keys.Last()))
			{
				baseConfigEvent.Set();
			}
		}

		void baseManager_BaseModelInfo(int baseID, int hModel, int hVer, int sVer, string hSerial)
		{
			log.Info(string.Format("BaseModelInfo: {0}, {1}, {2}, {3}, {4}", baseID, hModel, hVer, sVer, hSerial));
			BaseConfiguration item;
			if (bases.TryGetValue(baseID, out item))
			{
				item.Serial = hSerial;
			}
		}

		void baseManager_BaseModelInfoEx(int baseID, int hModel, string hVer, string sVer, string hSerial)
		{
			log.Info(string.Format("BaseModelInfoEx: {0}, {1}, {2}, {3}, {4}", baseID, hModel, hVer, sVer, hSerial));
			BaseConfiguration item;
			if (bases.TryGetValue(baseID, out item))
			{
				item.Serial = hSerial;
			}
		}

		void Vote_KeyStatus(string baseTag, int keyID, string keyValue)
		{
			int baseID = TryParseBaseTag(baseTag);
			if (KeypadDataReceived != null && baseID > 0)
			{
				// Convert mapped abstain
				if (twoAbstains)
				{
					// With two abstains, keys 2 and 3 are swapped in both directions before they
					// are forwarded.
					switch (keyValue)
					{
						case "3":
							keyValue = "2";
							break;
						case "2":
							keyValue = "3";
							break;
					}
				}
				// Round down to the nearest 20 ms. period
				int period = (int)(stopWatch.ElapsedMilliseconds) / 20 * 20;
				KeypadDataReceived(this, new KeypadDataReceivedEventArgs(baseID, keyID, null, keyValue, period, 3));
			}
		}

		void TrueFalse_KeyStatus(string baseTag, int keyID, string keyValue, double keyTime)
		{
			int baseID = TryParseBaseTag(baseTag);
			// Port MAC address is unknown with TCP connection
			if (KeypadDataReceived != null && baseID > 0)
			{
				// Key time is in seconds; 1.2345 becomes 1234 ms after truncation.
				KeypadDataReceived(this, new KeypadDataReceivedEventArgs(baseID, keyID, null, keyValue, (int)(keyTime * 1000.0), 3));
			}
		}

		void Choices_KeyStatus(string baseTag, int keyID, string keyValue, double keyTime)
		{
			int baseID = TryParseBaseTag(baseTag);
			if (KeypadDataReceived != null && baseID > 0)
			{
				if (appType == VotingAppType.SingleDigit)
				{
					//Convert a letter from 'A' to a number from 1 to 16.
					keyValue = string.Join("", keyValue.Select(ch => ch - 'A' + 1));
				}
				KeypadDataReceived(this, new KeypadDataReceivedEventArgs(baseID, keyID, null, keyValue, (int)(keyTime * 1000.0), 3));
			}
		}

		void Number_KeyStatus(string baseTag, int keyID, string keyValue, double keyTime)
		{
			int baseID = TryParseBaseTag(baseTag);
			if (KeypadDataReceived != null && baseID > 0)
			{
				KeypadDataReceived(this, new KeypadDataReceivedEventArgs(baseID, keyID, null, keyValue, (int)(keyTime * 1000.0), 3));
			}
		}

		void Sequence_KeyStatus(string baseTag, int keyID, string keyValue, double keyTime)
		{
			int baseID = TryParseBaseTag(baseTag);
			if (KeypadDataReceived != null && baseID > 0)
			{
				KeypadDataReceived(this, new KeypadDataReceivedEventArgs(baseID, keyID, null, keyValue, (int)(keyTime * 1000.0), 3));
			}
		}

		void NumericElection_KeyStatus(string baseTag, int keyID, int commitOK, string keyValue)
		{
			int baseID = TryParseBaseTag(baseTag);
			if (baseID > 0)
			{
				int candidateID = 0;
				int voteTally = 0;
				// A value of the form "candidate-tally", such as "7-3", gives candidate 7 with
				// tally 3; anything else gives zeros and is ignored.
				string[] parts = keyValue.Split('-');
				if (parts.Length == 2)
				{
					int.TryParse(parts[0], out candidateID);
					int.TryParse(parts[1], out voteTally);
				}
				if (candidateID > 0 && voteTally > 0)
				{
					// Create unique key across multiple bases
					int uniqueKey = baseID * 1000 + keyID;
					// Update current keypad votes
					Dictionary<int, int> votes = new Dictionary<int, int>();
					if (numericBallots.ContainsKey(uniqueKey))
					{
						votes = numericBallots[uniqueKey];
					}
					else
					{
						numericBallots[uniqueKey] = votes;
					}
					votes[candidateID] = voteTally;
					if (KeypadDataReceived != null)
					{
						// Round down to the nearest 20 ms. period
						int period = (int)(stopWatch.ElapsedMilliseconds) / 20 * 20;
						// Only tallies are sent, in the order the candidates were first voted,
						// without candidate numbers.
						string voteList = string.Join(",", votes.Values);
						KeypadDataReceived(this, new KeypadDataReceivedEventArgs(baseID, keyID, null, voteList, period, 3));
					}
				}
			}
		}

		void NamedElection_KeyStatus(string baseTag, int keyID, int commitOK, string keyValue)
		{
			int baseID = TryParseBaseTag(baseTag);
			if (baseID > 0)
			{
				// Create unique key across multiple bases
				int uniqueKey = baseID * 1000 + keyID;
				int candidateID = 0;
				bool vote = false;
				// Update current keypad votes
				SortedSet<int> votes = new SortedSet<int>();
				// A record is created for every keypad that reports, even when the value can't be
				// parsed.
				if (namedBallots.ContainsKey(uniqueKey))
				{
					votes = namedBallots[uniqueKey];
				}
				else
				{
					namedBallots[uniqueKey] = votes;
				}
				string[] parts = keyValue.Split('=');
				if (parts.Length == 2)
				{
					int.TryParse(parts[0], out candidateID);
					// "12=1" adds candidate 12 and "12=0" removes it; the set keeps candidates
					// sorted and unique.
					vote = parts[1] == "1";
				}
				if (candidateID > 0)
				{
					// Save for all ballots
					if (vote)
					{
						votes.Add(candidateID);
					}
					else
					{
						votes.Remove(candidateID);
					}
				}
				// The selection is only forwarded on commit; earlier toggles are kept until then.
				if (KeypadDataReceived != null && commitOK == 1)
				{
					// Round down to the nearest 20 ms. period
					int period = (int)(stopWatch.ElapsedMilliseconds) / 20 * 20;
					string voteList = string.Join(",", votes.ToArray());
					KeypadDataReceived(this, new KeypadDataReceivedEventArgs(baseID, keyID, null, voteList, period, 3));
				}
			}
		}

		void Election_DataDownload(int keyID, int downloadStatus, string downloadInfo)
		{
			// Keypad 0, status 0 with "STOP" is the download-end signal that stops the
			// application.
			if (keyID == 0 && downloadStatus == 0 && downloadInfo == "STOP")
			{
				StopVoting();
			}
		}

		#endregion Interact event handlers
	}
}
