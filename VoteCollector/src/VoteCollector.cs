/*
 * Runs a vote-collection service that drives one keypad voting device at a time and exposes it to
 * remote callers over an XML-RPC HTTP listener. When the listener URI names a remote host, an SSH
 * tunnel can forward that host's port back to this machine. Each remote call arrives on a listener
 * thread and is passed through a Net* wrapper, which runs the real method on the dispatcher
 * captured in the constructor. The device and the current voting app are shared state. A round
 * must be prepared, started and stopped in that order, and device events are relayed to this
 * object's own events and property notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using CookComputing.XmlRpc;
using System.Windows.Threading;
using System.Diagnostics;

using Renci.SshNet;
using Renci.SshNet.Common;
using log4net;
using WpfVoteCollector;

using VoteCollector.Voting;
using VoteCollector.Devices;

namespace VoteCollector
{
	/// <summary>
	/// Both the RPC entry points from IRemoteCalls and the local UI bindings through
	/// INotifyPropertyChanged operate on the same votingDevice and votingApp fields.
	/// </summary>
	public class VoteCollector : XmlRpcListenerService, IRemoteCalls, INotifyPropertyChanged
	{
		public static readonly ILog log = LogManager.GetLogger("VoteCollector");

		/// <summary>
		/// Passed to the license object as its third constructor argument.
		/// </summary>
		private const uint MIN_KEYPADS = 5;
		private const string licenseFileName = "license.txt";

		private uint productID;
		/// <summary>
		/// Dispatcher of the thread that constructed this object; every Net* wrapper runs its call
		/// on it.
		/// </summary>
		private Dispatcher mainDispatcher;
		private HttpListener rpcListener;
		private SshClient sshClient;

		private VotingDevice votingDevice;
		private RF419Proxy rf419Proxy;
		/// <summary>
		/// Set only by AutoConnect when it falls back to the asynchronous last attempt, and cleared
		/// by the next connection status event.
		/// </summary>
		private bool autoConnecting;

		/// <summary>
		/// Maximum number of voters allowed for a real device; PrepareVoting rejects larger rounds
		/// with -5.
		/// </summary>
		private int keypadLicense;
		private string dongle;
		private string serialNumber;
		private string expiration;

		public string AppDataPath
		{
			// Resolves to CommonApplicationData\CompanyName\ProductName, where the license file is
			// read and written.
			get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + '\\' + ApplicationAttributes.CompanyName + '\\' + ApplicationAttributes.ProductName; }
		}

		public bool AllowSimulator { get; set; }

		public string URI { get; set; }
		public string Language { get; set; }
		public int Power { get; set; }

		public uint Band { get; set; }
		public bool Messaging { get; set; }
		public bool Backlight { get; set; }
		public bool KeypadMenu { get; set; }
		public bool PowerKeyDisabled { get; set; }

		private VotingClass votingApp;

		public bool Revisable { get; set; }
		public bool SubmitKey { get; set; }
		public bool KeypadRandomized { get; set; }
		public string VotePostUrl { get; set; }
		public string SecretKey { get; set; }
		public bool TwoAbstains { get; set; }
		public bool LegacyKeypads { get; set; }

		public bool IsRpcListening { get { return rpcListener != null && rpcListener.IsListening; } }

		public string DeviceName { get { return votingDevice.Name; } }

		public bool IsDeviceConnected
		{
			get
			{
				// IsConnected is a nullable bool, so an unknown (null) state counts as not
				// connected.
				return votingDevice.IsConnected == true;
			}
		}

		public bool IsVoting
		{
			get
			{
				return votingDevice.IsVoting == true;
			}
		}

		public int VoteCount
		{
			get { return votingApp.ReceivedVotesCount; }
		}

		public string VoteResult
		{
			// Wraps the app's result text in braces, so a result of "a" is shown as "{ a }".
			get { return "{ " + votingApp.Result + " }"; }
		}

		/// <summary>
		/// These delegate types let the Net* wrappers pass typed methods to Dispatcher.Invoke,
		/// whose boxed return value the wrappers cast back.
		/// </summary>
		public delegate int StartVotingDelegate(string mode, int minKeypad, int maxKeypad, int[] keypads);
		public delegate bool SetLicenseDelegate(string licenseKey);
		public delegate string GetStringDelegate();
		public delegate int[] GetIntArrayDelegate();
		public delegate int GetIntDelegate();
		public delegate int PrepareVotingDelegate(string mode, int minKeypad, int maxKeypad, int[] keypads);
		public delegate int SendMessageDelegate(string text, int[] keypads);

		public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler<ActiveEventArgs> ConnectionStatusChanged;
		public event EventHandler<ActiveEventArgs> VotingStatusChanged;
		public event EventHandler<LostConnectionEventArgs> LostConnectionChanged;
		public event EventHandler<KeypadDataReceivedEventArgs> KeypadDataReceived;
		public event EventHandler ServerConnectionLost;

		public VoteCollector(uint productID = 50, string uri = "http://localhost:8030/")
		{
			// The constructing thread is named and its dispatcher stored, so it must be the thread
			// that stays alive to run the Net* calls.
			if (Thread.CurrentThread.Name == null)
				Thread.CurrentThread.Name = "UI";
			mainDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

			log.Info(">>>> Running " + ApplicationAttributes.Title + " " + ApplicationAttributes.Version.ToString());

			URI = uri;
			this.productID = productID;
			Language = string.Empty;

			// Placeholder app so VoteCount, VoteResult and the result getters work before any
			// PrepareVoting call; SecretKey is still unset at this point.
			votingApp = new YesNoAbstain(null, null, SecretKey);

			// AllowSimulator still has its default value of false here, so the starting device is
			// a NoDevice.
			string device = UseDefaultDevice(false);
			log.Info("Default device: " + device + ". Disconnected");

			rf419Proxy = new RF419Proxy();

			string licenseKey = string.Empty;
			// A missing or unreadable license file leaves the key empty, and the forced update
			// below still fills the cached license fields.
			try { licenseKey = File.ReadAllText(AppDataPath + '\\' + licenseFileName); } catch (Exception) { }
			UpdateLicense(licenseKey, true);

			// Adds TLS 1.1 and 1.2 to the process-wide protocol set while keeping whatever was
			// already enabled.
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			log.Info(string.Format("Security protocols supported: {0}", ServicePointManager.SecurityProtocol));

			ServicePointManager.ServerCertificateValidationCallback += (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
		}

		private string UseDefaultDevice(bool connect)
		{
			// The previous device is closed before it is replaced.
			if (votingDevice != null) votingDevice.Close();
			if (AllowSimulator)
			{
				votingDevice = new Simulator(KeypadRandomized);
				votingDevice.ConnectionStatusChanged += new EventHandler<ActiveEventArgs>(votingDevice_ConnectionStatusChanged);
				// Only the simulator is wired to the status handler, so its connect raises the
				// usual notifications.
				if (connect) votingDevice.Connect(null);
			}
			else
			{
				votingDevice = new NoDevice();
				// NoDevice has no status handler attached, so the name change is announced here
				// directly.
				if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("DeviceName"));
			}
			return votingDevice.Name;
		}

		/// <summary>
		/// With force false, an invalid or expired key is rejected and nothing changes. With force
		/// true, loading continues regardless and the cached fields and the license file are
		/// refreshed.
		/// </summary>
		private bool UpdateLicense(string licenseKey, bool force)
		{
			Belrovio.Secure.License license = new Belrovio.Secure.License(productID, new DateTime(2099, 12, 31), MIN_KEYPADS);
			string oldKey = license.ReadKey();
			// A key of "0" means keep the key already stored by the license object.
			if (licenseKey == "0") licenseKey = oldKey;
			bool valid = license.WriteKey(licenseKey);

			if (!valid)
			{
				log.Warn("Invalid license key.");
				if (!force) return false;
			}

			if (license.ExpirationDate < DateTime.Now)
			{
				log.Warn("License has expired " + license.ExpirationDate.ToShortDateString());
				if (!force) return false;
				// In forced mode an expired new key is replaced by the previously stored key
				// before the values are read.
				license.WriteKey(oldKey);
			}

			keypadLicense = (int)license.Value;
			dongle = license.Dongle;
			serialNumber = license.SerialNumber;
			expiration = license.ExpirationDate.ToShortDateString();
			string licenseInfo = serialNumber + ',' + dongle + ',' + expiration + ',' + keypadLicense;
			log.Info("Updating license to: " + licenseInfo);

			string appDataPath = AppDataPath;
			if (!Directory.Exists(appDataPath))
				Directory.CreateDirectory(appDataPath);
			// The file receives the key the license object now holds, which after a forced expiry
			// is the old key rather than the one passed in.
			try { File.WriteAllText(appDataPath + '\\' + licenseFileName, license.ReadKey()); }
			catch (Exception ex) { log.Error(ex.Message); }

			return true;
		}

		/// <summary>
		/// With blocking true this call serves requests until the listener stops; otherwise it
		/// returns once the background listener thread has started.
		/// </summary>
		public void StartRpcServer(bool blocking, int keepAliveInterval)
		{
			Uri uri = null;
			try { uri = new Uri(URI); }
			catch (UriFormatException) { }

			if (uri != null && uri.Host != "localhost" && uri.Host != "127.0.0.1" && uri.Port >= 62001 && uri.Port < 63000)
			{
				sshClient = new SshClient(uri.Host, "votecollector", "<ssh-password>");
				// An SshConnectionException means the tunnel itself dropped, so
				// ServerConnectionLost is raised; other SSH errors are only logged.
				sshClient.ErrorOccurred += (sender, e) => {
					var ex = e.Exception as SshConnectionException;
					if (ex != null)
					{
						log.Error(ex.Message + " Disconnect reason: " + ex.DisconnectReason);
						if (ServerConnectionLost != null)
							ServerConnectionLost(this, new EventArgs());
					}
					else
					{
						log.Error(e.Exception.Message);
					}
				};

				sshClient.KeepAliveInterval = TimeSpan.FromSeconds(keepAliveInterval);
				sshClient.Connect();

				// Remote forwarding of the same port number on the SSH host to localhost, so
				// callers there reach the HttpListener started below.
				var port = new ForwardedPortRemote((uint)uri.Port, "localhost", (uint)uri.Port);
				sshClient.AddForwardedPort(port);
				port.Start();

				log.Info(string.Format("Remote port {0} is forwarded to localhost:{1}.", port.BoundPort, port.Port));
			}

			rpcListener = new HttpListener();
			try
			{
				// The URI is used directly as the listener prefix, and HttpListener requires it to
				// end with a slash.
				rpcListener.Prefixes.Add(URI);
				rpcListener.Start();
			}
			catch (HttpListenerException ex)
			{
				// If the listener cannot start, any tunnel just opened is torn down before the
				// exception is rethrown to the caller.
				CloseSshClient();
				throw ex;
			}

			if (blocking)
			{
				Listen();
				return;
			}

			var thread = new Thread(new ThreadStart(Listen));
			thread.Name = "VS";
			// Background, so this thread does not keep the process alive on exit.
			thread.IsBackground = true;
			thread.Start();
		}

		private void Listen()
		{
			log.Info("Started RPC listener for URI '" + URI + "'.");

			try
			{
				// Requests are handled one at a time on this thread. StopRpcServer closes the
				// listener, which makes GetContext throw and ends the loop; any other exception
				// ends it the same way.
				while (true)
				{
					var context = rpcListener.GetContext();
					log.Info("RPC call from " + context.Request.RemoteEndPoint.ToString());
					// ProcessRequest is inherited from the XML-RPC listener service and handles
					// the call on this thread.
					ProcessRequest(context);
				}
			}
			catch (Exception)
			{
				log.Info("Stopped RPC listener.");
			}
		}

		private void CloseSshClient()
		{
			// The field is cleared only when the client was connected.
			if (sshClient != null && sshClient.IsConnected)
			{
				sshClient.Disconnect();
				sshClient = null;
				log.Info("Closed SSH client.");
			}
		}

		public void StopRpcServer()
		{
			// Locks on the current votingApp instance, which PrepareVoting replaces with a new
			// object.
			lock (votingApp)
			{
				if (IsRpcListening)
				{
					rpcListener.Close();
					rpcListener = null;
				}
			}

			CloseSshClient();
		}

		public void Close()
		{
			/* Close the communication port. */
			votingDevice.Close();
			// Closes the device and the shared proxy but leaves the RPC listener and SSH tunnel
			// running.
			rf419Proxy.Close();
		}

		/// <summary>
		/// Tries ReplyPlus, then Engage, each with a synchronous result where only true counts as
		/// success. Interact is the last attempt; its outcome arrives later through the connection
		/// status handler, which falls back to the default device if it fails.
		/// </summary>
		public string AutoConnect()
		{
			log.Info("Auto-connecting...");

			// Any running round is stopped and listeners are told the old device is gone before it
			// is replaced.
			StopVoting();
			votingDevice.Close();
			if (ConnectionStatusChanged != null)
				ConnectionStatusChanged(this, new ActiveEventArgs(null));

			votingDevice = new ReplyPlus(Power, Band, KeypadMenu, PowerKeyDisabled, Backlight);
			votingDevice.ConnectionStatusChanged += new EventHandler<ActiveEventArgs>(votingDevice_ConnectionStatusChanged);
			bool? result = votingDevice.Connect(null);
			if (result == true)
				return votingDevice.Name;

			votingDevice.Close();
			votingDevice = new Engage(rf419Proxy, Language, SubmitKey, Messaging, Backlight);
			votingDevice.ConnectionStatusChanged += new EventHandler<ActiveEventArgs>(votingDevice_ConnectionStatusChanged);
			result = votingDevice.Connect(null);
			if (result == true)
				return votingDevice.Name;

			votingDevice.Close();

			votingDevice = new Interact(Language, SubmitKey, Power, TwoAbstains, LegacyKeypads);
			votingDevice.ConnectionStatusChanged += new EventHandler<ActiveEventArgs>(votingDevice_ConnectionStatusChanged);
			votingDevice.Connect(null);

			// Tells votingDevice_ConnectionStatusChanged that the next status event settles this
			// auto-connect.
			autoConnecting = true;
			return "in progress";
		}

		/// <summary>
		/// The hosts argument is passed to the new device's Connect; any name outside the four
		/// cases returns after the old device has already been closed.
		/// </summary>
		public void Connect(string device, string hosts)
		{
			log.Info("Connecting...");

			StopVoting();
			votingDevice.Close();
			if (ConnectionStatusChanged != null)
				ConnectionStatusChanged(this, new ActiveEventArgs(null));

			switch (device)
			{
				case "ReplyPlus":
					votingDevice = new ReplyPlus(Power, Band, KeypadMenu, PowerKeyDisabled, Backlight);
					break;
				case "Engage":
					votingDevice = new Engage(rf419Proxy, Language, SubmitKey, Messaging, Backlight);
					break;
				case "Interact":
					votingDevice = new Interact(Language, SubmitKey, Power, TwoAbstains, LegacyKeypads);
					break;
				case "Simulator":
					votingDevice = new Simulator(KeypadRandomized);
					break;
				default:
					return;
			}

			votingDevice.ConnectionStatusChanged += new EventHandler<ActiveEventArgs>(votingDevice_ConnectionStatusChanged);
			votingDevice.Connect(hosts);
		}

		public void Disconnect()
		{
			if (votingDevice.IsConnected == true)
			{
				StopVoting();
				votingDevice.Disconnect();
			}
		}

		/// <summary>
		/// Reports only whether a secret key is set, never the key itself.
		/// </summary>
		public string GetDeviceStatus()
		{
			string status = string.Format("Device: {0}. Status: {1}. Secret Key: {2}",
				votingDevice.Name,
				(votingDevice.IsConnected == true ? "Connected" : "Disconnected"),
				string.IsNullOrEmpty(SecretKey) ? "No" : "Yes");

			log.Info("Returning device status: " + status);
			return status;
		}

		/// <summary>
		/// Returns the number of voters on success, or an error code: -1 bad mode, -2 bad range, -3
		/// bad keypad list, -4 no voters, -5 license too small, -6 no device, -7 device setup
		/// failed, -8 voting active, -9 device not authorized.
		/// </summary>
		public int PrepareVoting(string mode, int minKeypad, int maxKeypad, int[] keypads)
		{
			if (!string.IsNullOrEmpty(VotePostUrl))
			{
				var url = VotePostUrl;
				if (!url.EndsWith("/")) url += "/";
				mode = Regex.Replace(mode, @"https?://.*?/", url, RegexOptions.Compiled);
			}

			log.Debug("Prepare voting: " + mode + ", " + minKeypad + ", " + maxKeypad + ", " + String.Join<int>(",", keypads));

			if (votingDevice.IsConnected != true)
			{
				log.Warn("Failed to prepare voting. No voting device connected.");
				return -6;
			}

			// The device is checked against the dongle value loaded from the license.
			if (!votingDevice.Authenticate(dongle))
			{
				log.Warn("Failed to prepare voting. Device is not authorized.");
				return -9;
			}

			// A null IsVoting is treated like active voting and also blocks preparation.
			if (votingDevice.IsVoting != false)
			{
				log.Warn("Failed to prepare voting. Voting is active.");
				return -8;
			}

			try
			{
				// Splits only at the first '-', so a mode "A-B-C" gives app type "A" and options
				// "B-C"; a mode without '-' gets null options.
				var typeAndOptions = mode.Split(new char[] { '-' }, 2);
				// The new app replaces the previous one, discarding its results, only after every
				// earlier check has passed.
				votingApp = VotingClassFactory.Create(typeAndOptions[0], votingDevice, typeAndOptions.Length >= 2 ? typeAndOptions[1] : null, SecretKey);
			}
			catch (Exception ex)
			{
				string message = "Failed to prepare voting. Invalid voting mode '" + mode + "'.";
				if (ex.InnerException != null) message += " " + ex.InnerException.Message;
				log.Warn(message);
				return -1;
			}

			// Both bounds 0 select the keypad list with flag false, both -1 select the list with
			// flag true, and any other pair is an explicit keypad range.
			if (minKeypad == 0 && maxKeypad == 0)
			{
				if (!votingApp.Prepare(keypads, false))
				{
					log.Warn("Failed to prepare voting. Invalid keypad list.");
					return -3;
				}
			}
			else if (minKeypad == -1 && maxKeypad == -1)
			{
				if (!votingApp.Prepare(keypads, true))
				{
					log.Warn("Failed to prepare voting. Invalid keypad list.");
					return -3;
				}
			}
			else
			{
				if (!votingApp.Prepare(minKeypad, maxKeypad))
				{
					log.Warn("Failed to prepare voting. Invalid keypad range.");
					return -2;
				}
			}

			// Notified before the voter count checks, so bindings refresh even when preparation
			// then fails.
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs("VoteCount"));
				PropertyChanged(this, new PropertyChangedEventArgs("VoteResult"));
			}

			if (votingApp.VotersCount == 0)
			{
				log.Warn("Failed to prepare voting. No keypads authorized for voting.");
				return -4;
			}

			// The exact type test exempts only the Simulator class itself from the license limit.
			if (votingDevice.GetType() != typeof(Simulator) && votingApp.VotersCount > keypadLicense)
			{
				log.Warn("Failed to prepare voting. License not sufficient.");
				return -5;
			}

			if (!votingDevice.PrepareVoting(votingApp.AppType, votingApp.Options, votingApp.Data, votingApp.GetVoterRange()))
			{
				log.Warn("Failed to prepare voting. Failed to set up device.");
				return -7;
			}

			log.Info(string.Format("Prepared voting. Mode: {0}. Keypad range: {1}-{2}. Keypad count: {3}", mode, votingApp.MinVoter, votingApp.MaxVoter, votingApp.VotersCount));

			return votingApp.VotersCount;
		}

		/// <summary>
		/// If voting is already active, nothing restarts and the current voter count is returned.
		/// Only an explicit false from the device yields -8; null is treated as started.
		/// </summary>
		public int StartVoting()
		{
			if (!IsVoting)
			{
				bool? result = votingDevice.StartVoting(Revisable);
				if (result == false)
				{
					log.Error("Failed to start voting. Voting device not ready.");
					return -8;
				}

				// The app is started only after the device has accepted the start.
				votingApp.Start(Revisable);

				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs("VoteCount"));
					PropertyChanged(this, new PropertyChangedEventArgs("VoteResult"));
				}

				log.Info("Started voting.");
			}

			return votingApp.VotersCount;
		}

		/// <summary>
		/// Returns the current result even when no round is running, so AutoConnect and Connect can
		/// call it unconditionally.
		/// </summary>
		public int[] StopVoting()
		{
			if (IsVoting)
			{
				votingDevice.StopVoting();
				votingApp.Stop();
				log.Info("Stopped voting.");
			}

			return GetVotingResult();
		}

		public int SendMessage(string text, int[] keypads)
		{
			log.Debug("Send message '" + text + "' to " + String.Join<int>(",", keypads));

			if (votingDevice.IsConnected != true)
			{
				log.Warn("Failed to send message. No voting device connected.");
				return -6;
			}

			// Any return code from the device, including its own errors, is passed straight back
			// to the caller.
			return votingDevice.SendMessage(text, keypads);
		}

		public void ClearMessages()
		{
			log.Debug("Clear messages");
			votingDevice.ClearMessages();
		}

		public int[] GetVotingStatus()
		{
			// Two-element array: voting duration, then received vote count.
			int[] status = new int[] { votingApp.VotingDuration, votingApp.ReceivedVotesCount };
			log.Info("Returning voting status: " + String.Join<int>(",", status));
			return status;
		}

		public int[] GetVotingResult()
		{
			int[] result = votingApp.GetResult();
			log.Info("Returning voting result: " + String.Join<int>(",", result));
			return result;
		}

		public string GetVotes()
		{
			string votes = votingApp.GetVotes();
			// With debug logging off only a short info line is written; with it on, the full
			// payload goes to the debug log.
			if (!log.IsDebugEnabled) log.Info("Returning votes.");
			log.Debug("Returning votes: " + votes);
			return votes;
		}

		public string GetVoteLog()
		{
			string voteLog = votingApp.GetVoteLog();
			if (!log.IsDebugEnabled) log.Info("Returning vote log.");
			log.Debug("Returning vote log: " + voteLog);
			return voteLog;
		}

		public string GetMessageLog()
		{
			string messageLog = votingDevice.GetMessageLog();
			if (!log.IsDebugEnabled) log.Info("Returning message log.");
			log.Debug("Returning message log: " + messageLog);
			return messageLog;
		}

		public void ClearVotingResult()
		{
			// Runs only when the device reports not voting; a null state leaves the results
			// untouched.
			if (votingDevice.IsVoting == false)
			{
				votingApp.Clear();
				log.Info("Deleted voting result.");

				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs("VoteCount"));
					PropertyChanged(this, new PropertyChangedEventArgs("VoteResult"));
				}
			}
		}

		public bool SetLicense(string licenseKey)
		{
			// Not forced, so an invalid or expired key returns false and keeps the cached license
			// values.
			return UpdateLicense(licenseKey, false);
		}

		public string GetLicenseInfo()
		{
			// Comma-separated serial number, dongle, expiration and keypad count, the same format
			// UpdateLicense logs.
			string licenseInfo = serialNumber + ',' + dongle + ',' + expiration + ',' + keypadLicense;
			log.Info("Returning license info: " + licenseInfo);
			return licenseInfo;
		}

		private void votingDevice_ConnectionStatusChanged(object sender, ActiveEventArgs e)
		{
			log.Debug("Connection status changed: " + votingDevice.Name + " is connected: " + e.IsActive);

			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs("DeviceName"));
				PropertyChanged(this, new PropertyChangedEventArgs("IsDeviceConnected"));
			}

			if (ConnectionStatusChanged != null)
				ConnectionStatusChanged(this, e);

			// Voting, lost-connection and keypad handlers are attached when the device reports
			// connected and detached when it reports disconnected; a null state changes neither.
			if (e.IsActive == true)
			{
				votingDevice.VotingStatusChanged += new EventHandler<ActiveEventArgs>(votingDevice_VotingStatusChanged);
				votingDevice.LostConnectionChanged += new EventHandler<LostConnectionEventArgs>(votingDevice_LostConnectionChanged);
				votingDevice.KeypadDataReceived += new EventHandler<KeypadDataReceivedEventArgs>(votingDevice_KeypadDataReceived);
			}

			if (e.IsActive == false)
			{
				votingDevice.VotingStatusChanged -= new EventHandler<ActiveEventArgs>(votingDevice_VotingStatusChanged);
				votingDevice.LostConnectionChanged -= new EventHandler<LostConnectionEventArgs>(votingDevice_LostConnectionChanged);
				votingDevice.KeypadDataReceived -= new EventHandler<KeypadDataReceivedEventArgs>(votingDevice_KeypadDataReceived);
			}

			// Only the event that follows an AutoConnect fallback is consumed here; if that
			// attempt failed, the default device is used and connected.
			if (autoConnecting)
			{
				autoConnecting = false;
				if (e.IsActive == false)
				{
					UseDefaultDevice(true);
				}
			}
		}

		private void votingDevice_VotingStatusChanged(object sender, ActiveEventArgs e)
		{
			log.Debug("Voting status changed: " + votingDevice.Name + " is voting: " + e.IsActive);

			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs("IsVoting"));

			if (VotingStatusChanged != null)
				VotingStatusChanged(this, e);
		}

		private void votingDevice_LostConnectionChanged(object sender, LostConnectionEventArgs e)
		{
			log.Debug("Lost connection changed to " + e.Value + " for base '" + e.TransponderID + "'.");

			if (LostConnectionChanged != null)
				LostConnectionChanged(this, e);
		}

		private void votingDevice_KeypadDataReceived(object sender, KeypadDataReceivedEventArgs e)
		{
			log.Debug("Received vote '" + e.Value + "' from base '" + e.TransponderID + "', keypad '" + e.KeypadID + "'.");

			// Only votes the app accepts trigger the count and result notifications and the
			// outward KeypadDataReceived event.
			bool result = votingApp.ReceiveVote(e.TransponderID, e.KeypadID, e.SerialNumber, e.Value, e.TimeStamp, e.BatteryLevel);

			if (result && PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs("VoteCount"));
				PropertyChanged(this, new PropertyChangedEventArgs("VoteResult"));
			}

			if (result && KeypadDataReceived != null)
				KeypadDataReceived(this, e);
		}

		public string NetAutoConnect()
		{
			// Dispatcher.Invoke blocks the listener thread until AutoConnect finishes on the
			// dispatcher thread, so RPC calls and UI work never touch the device at once.
			return (string)mainDispatcher.Invoke(new GetStringDelegate(AutoConnect));
		}

		public void NetConnect(string device, string hosts)
		{
			mainDispatcher.Invoke(new Action<string, string>(Connect), device, hosts);
		}

		public void NetDisconnect()
		{
			mainDispatcher.Invoke(new Action(Disconnect));
		}

		public string NetGetDeviceStatus()
		{
			return (string)mainDispatcher.Invoke(new GetStringDelegate(GetDeviceStatus));
		}

		public int NetPrepareVoting(string mode, int minKeypad, int maxKeypad, int[] keypads)
		{
			// Arguments are passed through Invoke's params array and the boxed int result is
			// unboxed here.
			return (int)mainDispatcher.Invoke(new PrepareVotingDelegate(PrepareVoting), mode, minKeypad, maxKeypad, keypads);
		}

		public int NetStartVoting()
		{
			return (int)mainDispatcher.Invoke(new GetIntDelegate(StartVoting));
		}

		public int[] NetStopVoting()
		{
			return (int[])mainDispatcher.Invoke(new GetIntArrayDelegate(StopVoting));
		}

		public int NetSendMessage(string text, int[] keypads)
		{
			return (int)mainDispatcher.Invoke(new SendMessageDelegate(SendMessage), text, keypads);
		}

		public void NetClearMessages()
		{
			mainDispatcher.Invoke(new Action(ClearMessages));
		}

		public int[] NetGetVotingStatus()
		{
			return (int[])mainDispatcher.Invoke(new GetIntArrayDelegate(GetVotingStatus));
		}

		public int[] NetGetVotingResult()
		{
			return (int[])mainDispatcher.Invoke(new GetIntArrayDelegate(GetVotingResult));
		}

		public string NetGetVotes()
		{
			return (string)mainDispatcher.Invoke(new GetStringDelegate(GetVotes));
		}

		public string NetGetVoteLog()
		{
			return (string)mainDispatcher.Invoke(new GetStringDelegate(GetVoteLog));
		}

		public string NetGetMessageLog()
		{
			return (string)mainDispatcher.Invoke(new GetStringDelegate(GetMessageLog));
		}

		public void NetClearVotingResult()
		{
			mainDispatcher.Invoke(new Action(ClearVotingResult));
		}

		public bool NetSetLicense(string licenseKey)
		{
			// License updates from remote callers also run on the dispatcher thread and are never
			// forced.
			return (bool)mainDispatcher.Invoke(new SetLicenseDelegate(SetLicense), licenseKey);
		}

		public string NetGetLicenseInfo()
		{
			return (string)mainDispatcher.Invoke(new GetStringDelegate(GetLicenseInfo));
		}
	}
}
