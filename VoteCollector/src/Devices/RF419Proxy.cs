/*
 * Wraps the native RF419_Com.dll keypad-base library in a WinForms window whose handle the library
 * can post notifications to. The constructor registers that handle and message number 0x401 with
 * the library; WndProc later decodes each posted record and raises BaseIDReceived, BroadcastLap or
 * KeypadDataReceived. Most public methods call one native export with a fixed set of flags, treat
 * a native return of 1 as success, log the outcome and return a bool. String arguments are copied
 * into unmanaged ANSI memory and freed as soon as the native call returns. Closing the form calls
 * CloseHnd, which pairs with the registration made in the constructor.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices; // For marshaling byte data from c++
using VoteCollector.Devices;

namespace VoteCollector.Devices
{
	/// <summary>
	/// Derives from Form only to own a window handle and message loop, so the native library has a
	/// target for its posted messages.
	/// </summary>
	internal class RF419Proxy : Form
	{
		/// <summary>
		/// WM_USER (0x400) plus one. This is the message number handed to Set_Hnd_MsgNo, and
		/// WndProc decodes only messages with this number.
		/// </summary>
		private const int WM_RF419 = 0x401;

		/// <summary>
		/// Each declaration binds by name to an export of RF419_Com.dll using default marshaling.
		/// In the wrappers below, an int return of 1 counts as success.
		/// </summary>
		[DllImport("RF419_Com.dll")]
		static extern bool Set_Hnd_MsgNo(IntPtr AppH, IntPtr WndH, int MsgNo);
		
		[DllImport("RF419_Com.dll")]
		static extern bool CloseHnd();
		
		[DllImport("RF419_Com.dll")]
		static extern int GetAvailableBases(out IntPtr CableSn, out int StrLen);
		
		[DllImport("RF419_Com.dll")]
		static extern int Connect(byte cNo, int MaxId, int MinId, IntPtr CableSn, byte Is_Dynamic, byte CableType, int TcpPort);
		
		[DllImport("RF419_Com.dll")]
		static extern int DisConnect(int CommPort);
		
		[DllImport("RF419_Com.dll")]
		static extern int Open_Receiver(byte cNo);
		
		[DllImport("RF419_Com.dll")]
		static extern int Start_SingleDigit(byte cNo, bool SessionVote, bool VoteRevisable, bool ShowSending, bool ShowReceive, bool ReturnSn, bool ReturnBat, bool ReturnTime, bool SubmissionKeyEnabled, byte NumberOfOptions, bool ShowNumbersEnabled, bool SecretVote, bool WaitForAck, byte mNewOrRepeat);
		
		[DllImport("RF419_Com.dll")]
		static extern int Start_MultiDigit(byte cNo, bool SessionVote, bool VoteRevisable, bool ShowSending, bool ShowReceive, bool ReturnSn, bool ReturnBat, bool ReturnTime, bool SymEnabled, byte NumberOfOptions, bool ShowNumbersEnabled, byte MinLen, byte MaxLen, bool NoRepeat, bool WaitForAck, byte mNewOrRepeat);
		
		[DllImport("RF419_Com.dll")]
		static extern int Start_Texting(byte cNo, bool SessionVote, bool VoteRevisable, bool ShowSending, bool ShowReceive, bool ReturnSn, bool ReturnBat, bool ReturnTime, bool WaitForAck, byte mNewOrRepeat);
		
		[DllImport("RF419_Com.dll")]
		static extern int Start_YNA(byte cNo, bool SessionVote, bool VoteRevisable, bool ShowSending, bool ShowReceive, bool ReturnSn, bool ReturnBat, bool ReturnTime, bool SubmissionKeyEnabled, bool AbstainEnabled, bool SecretVote, bool WaitForAck, bool DisVoting, byte mNewOrRepeat);
		
		[DllImport("RF419_Com.dll")]
		static extern int Start_SpeakersList(byte cNo, bool SessionVote, bool ShowSending, bool ReturnSn, bool ReturnBat, bool ReturnTime, bool WaitForAck, byte mNewOrRepeat);
		
		[DllImport("RF419_Com.dll")]
		static extern int Start_Asynchronistic1(byte cNo, bool SessionVote, bool ShowSending, bool ShowReceive, bool ReturnSn, bool ReturnBat, bool ReturnTime, bool SymEnabled, byte TotalQuNo, bool ShowNumbersEnabled, byte mNewOrRepeat);
		
		[DllImport("RF419_Com.dll")]
		static extern int Start_Asynchronistic2(byte cNo, bool SessionVote, bool ShowSending, bool ShowReceive, bool ReturnSn, bool ReturnBat, bool ReturnTime, byte TotalQuNo, byte mNewOrRepeat);
		
		[DllImport("RF419_Com.dll")]
		static extern int Start_Auction(byte cNo, bool SessionVote);
		
		[DllImport("RF419_Com.dll")]
		static extern int Start_StaticLog(byte cNo);
		
		[DllImport("RF419_Com.dll")]
		static extern int Start_Ping(byte cNo);
		
		[DllImport("RF419_Com.dll")]
		static extern int Stop_Receiver(byte cNo, byte KeypadDisMode, bool FreeTextEnabled, bool ShowSending, bool ShowReceive, bool ReturnSn, bool ReturnBat, bool ReturnTime, bool CanPowerOff);
		
		[DllImport("RF419_Com.dll")]
		static extern int Set_ID(byte CommPort, int RemoteID);
		
		[DllImport("RF419_Com.dll")]
		static extern int Dynamic_Register(byte cNo, IntPtr BaseName, bool PswProtected, byte Continue_Or_New, int SetRecAddr);
		
		[DllImport("RF419_Com.dll")]
		static extern int Stop_DynamicRegister(byte cNo, int RegMaxId);
		
		[DllImport("RF419_Com.dll")]
		static extern int AddAMsg(byte cNo, byte Mode, byte SnU, byte SnH, byte SnL, int ID, IntPtr amMsg);
		
		[DllImport("RF419_Com.dll")]
		static extern int UpdataLotVal(byte cNo, byte LotId, byte SnU, byte SnH, byte SnL, IntPtr mLotVal);
		
		[DllImport("RF419_Com.dll")]
		static extern int PreSet_AuctionVal(byte cNo, byte LotMaxNo, byte ReceiveMode, int FirstId, int LastId, int KeyPadId, byte SnU, byte SnH, byte SnL);
		
		[DllImport("RF419_Com.dll")]
		static extern int PreSet_AuctionName(byte cNo, byte LotMaxNo, IntPtr mHBName, IntPtr mUnitName, byte ReceiveMode, int FirstId, int LastId, int KeyPadId, byte SnU, byte SnH, byte SnL);
		
		[DllImport("RF419_Com.dll")]
		static extern int Load_AuctionNameVal(byte LotId, IntPtr LotName, IntPtr LotVal);
		
		[DllImport("RF419_Com.dll")]
		static extern int InitLotVal(byte cNo, byte LotId, IntPtr LotVal);
		
		[DllImport("RF419_Com.dll")]
		static extern int InitAuction(byte cNo, byte MaxLotNo);
		
		[DllImport("RF419_Com.dll")]
		static extern int Reset_Time(byte cNo);
		
		[DllImport("RF419_Com.dll")]
		static extern int Pay_Attention(byte cNo, byte PayPara);
		
		[DllImport("RF419_Com.dll")]
		static extern int Set_Base_PowerLevel(byte cNo, byte PowerLevel);
		
		[DllImport("RF419_Com.dll")]
		static extern int Control_Command(byte cNo, byte DownComNo, byte CommandPara, byte ReceiveMode, int FirstId, int LastId, int KeyPadId, byte SnU, byte SnH, byte SnL);
		
		[DllImport("RF419_Com.dll")]
		static extern int ReturnForLog(byte cNo, bool LogRight, byte SnU, byte SnH, byte SnL, int Id, IntPtr MsgString);
		
		[DllImport("RF419_Com.dll")]
		static extern int BroadcastMsg(byte cNo, IntPtr MsgString, byte ReceiveMode, int FirstId, int LastId, int KeyPadId, byte SnU, byte SnH, byte SnL);
		
		[DllImport("RF419_Com.dll")]
		static extern int BroadcastLogo(byte cNo, byte StartX, byte StartY, IntPtr bmpFile, byte ReceiveMode, int FirstId, int LastId, int KeyPadId, byte SnU, byte SnH, byte SnL);
		
		[DllImport("RF419_Com.dll")]
		static extern int SetWelcomeLogo(byte cNo, byte StartX, byte StartY, IntPtr bmpFile, byte ReceiveMode, int FirstId, int LastId, int KeyPadId, byte SnU, byte SnH, byte SnL);
		
		[DllImport("RF419_Com.dll")]
		static extern int PreSetYNA(byte cNo, IntPtr StYes, IntPtr StNo, IntPtr StAbstain, byte ReceiveMode, int FirstId, int LastId, int KeyPadId, byte SnU, byte SnH, byte SnL);
		
		[DllImport("RF419_Com.dll")]
		static extern int PreSetString(byte cNo, IntPtr StSend, IntPtr StRec, IntPtr StEnterCode, IntPtr StEnterVote, IntPtr StEnterBid, IntPtr StAlertActive, IntPtr StPledge, IntPtr StYes, IntPtr StNo, IntPtr StAbstain, IntPtr StThankPledge1, IntPtr StThankPledge2, IntPtr StSpeakers1, IntPtr StSpeakers2, IntPtr StSearching, IntPtr StReserve, IntPtr SmOKForText, IntPtr SmSpeak_Open, IntPtr SmOKToSubmit, IntPtr SmOKToReturn, IntPtr SmOKConnect, IntPtr SmSpeakExit, IntPtr SmReserve1, IntPtr SmReserve2, byte ReceiveMode, int FirstId, int LastId, int KeyPadId, byte SnU, byte SnH, byte SnL);
		
		[DllImport("RF419_Com.dll")]
		static extern int LoadQuContent(byte QuNo, IntPtr QuTitle, IntPtr Option1, IntPtr Option2, IntPtr Option3, IntPtr Option4, byte ValidOPtionNo);
		
		[DllImport("RF419_Com.dll")]
		static extern int PreSetQuContent(byte cNo, byte StartQuNo, byte TotalQuNo, byte ReceiveMode, int FirstId, int LastId, int KeyPadId, byte SnU, byte SnH, byte SnL);
		
		[DllImport("RF419_Com.dll")]
		static extern int Set_AuctionName(byte cNo, byte LotMaxNo, IntPtr HBName, IntPtr UnitName, IntPtr Lot1, IntPtr Lot2, IntPtr Lot3, IntPtr Lot4, IntPtr Lot5, IntPtr Lot6, IntPtr Lot7, IntPtr Lot8, IntPtr Lot9, IntPtr Lot10, IntPtr Lot11, IntPtr Lot12, IntPtr Lot13, IntPtr Lot14, IntPtr Lot15, IntPtr V1, IntPtr V2, IntPtr V3, IntPtr V4, IntPtr V5, IntPtr V6, IntPtr V7, IntPtr V8, IntPtr V9, IntPtr V10, IntPtr V11, IntPtr V12, IntPtr V13, IntPtr V14, IntPtr V15, byte ReceiveMode, int FirstId, int LastId, int KeyPadId, byte SnU, byte SnH, byte SnL);
		
		[DllImport("RF419_Com.dll")]
		static extern int Stop_Down(byte cNo, byte KeypadDisMode, bool FreeTextEnabled, bool ShowSending, bool ShowReceive, bool ReturnSn, bool ReturnBat, bool ReturnTime);
		
		[DllImport("RF419_Com.dll")]
		static extern int ModifyBaseId(byte cNo, int NewBaseId);
		
		[DllImport("RF419_Com.dll")]
		static extern int ReadBaseId(byte cNo);
		
		[DllImport("RF419_Com.dll")]
		static extern int ReturnDefaultBaseId(byte cNo);

		/// <summary>
		/// One shared logger for every instance. Nearly every wrapper writes an Info or Debug line
		/// on success and an Error line on failure.
		/// </summary>
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger("RF419Proxy");

		/// <summary>
		/// Follows the designer dispose pattern: the component container is disposed only when
		/// disposing explicitly and only if it was set. The base Form then releases the window
		/// handle.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer-style setup. The FormClosed hookup matters because RF419_FormClosed is where
		/// the native registration is released.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// RF419Proxy
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(284, 262);
			this.Name = "RF419";
			this.Text = "RF419";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.RF419_FormClosed);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Raised from WndProc for record type 10, carrying the port and the base ID parsed from
		/// the message text.
		/// </summary>
		public event EventHandler<RF419EventArgs> BaseIDReceived;
		/// <summary>
		/// Raised from WndProc for record type 9 when the status text shows matching halves. The
		/// value passed is always 0.
		/// </summary>
		public event EventHandler<RF419EventArgs> BroadcastLap;
		/// <summary>
		/// Raised from WndProc for record type 2, in keypad modes 1 to 6 and in mode 10 (ping
		/// responses).
		/// </summary>
		public event EventHandler<KeypadDataReceivedEventArgs> KeypadDataReceived;
		
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Holds 24 strings in the exact order of PreSetString's string parameters.
		/// BroadcastPrompts overwrites slots 0, 1, 7, 8, 9 and 18, and those replacements stay in
		/// this instance for later calls.
		/// </summary>
		private string[] prompts = {"Sending", "Received", "Enter Code", "Enter Vote", "Enter Bid", "Alert active", "Pledge", "Yes", "No", "Abstain", "Thank you for", "your Pledge", "Do you confirm", " to exist list?", "Searching...", "Reserve", "Press 'OK' for text", "Speakerlist open", "Press 'OK' to submit", "Press 'OK' to return", "OK Connect, 3 Next", "OK exit, C cancel", "Reserve1", "Reserve2"};

		/// <summary>
		/// Reading Handle forces the window to be created, so a real handle reaches Set_Hnd_MsgNo.
		/// The application handle is passed as zero. If registration fails, the failure is only
		/// logged and the object is still constructed, but no notifications will arrive.
		/// </summary>
		public RF419Proxy()
		{
			InitializeComponent();

			if (Set_Hnd_MsgNo(IntPtr.Zero, Handle, WM_RF419))
			{
				log.Debug("Created proxy");
			}
			else
			{
				log.Error("Failed to create proxy");
			}
		}

		/// <summary>
		/// Unlike the other wrappers, this returns the native result code unchanged rather than
		/// comparing it with 1. The found bases come back as raw text in basesFound.
		/// </summary>
		public int FindBases(out string basesFound)
		{
			IntPtr ptrBaseList;
			int length;
			int rc = GetAvailableBases(out ptrBaseList, out length);
			basesFound = Marshal.PtrToStringAnsi(ptrBaseList, length);
			log.Debug("Found bases: " + basesFound);
			return rc;
		}

		/// <summary>
		/// If either bound is zero, both become 501, limiting the range to the single ID 501. For
		/// example, (0, 600) becomes 501..501. Note that the native Connect takes MaxId before
		/// MinId, so keypadHigh is passed first. Dynamic mode, cable type and TCP port are all
		/// passed as 0.
		/// </summary>
		public bool Connect(byte port, string serialNumber, int keypadLow, int keypadHigh)
		{
			if (keypadLow == 0 || keypadHigh == 0)
				keypadLow = keypadHigh = 501;

			IntPtr ptrSerial = Marshal.StringToHGlobalAnsi(serialNumber);
			bool rc = Connect(port, keypadHigh, keypadLow, ptrSerial, 0, 0, 0) == 1;
			Marshal.FreeHGlobal(ptrSerial);

			if (rc)
			{
				log.Info("Connected '" + serialNumber + "' on port " + port);

				// The base ID is not returned by this call. WndProc raises BaseIDReceived when a
				// type 10 record arrives. A failed request is only logged and does not change the
				// result of Connect.
				if (ReadBaseId(port) != 1)
				{
					log.Error("Failed to read base ID from " + serialNumber);
				}
			}
			else
			{
				log.Error("Failed to connect to '" + serialNumber + "' on port " + port);
			}

			return rc;
		}

		/// <summary>
		/// Succeeds only when the native DisConnect returns 1, and the port is passed through as
		/// the CommPort value.
		/// </summary>
		public bool Disconnect(byte port)
		{
			bool rc = DisConnect(port) == 1;

			if (rc)
			{
				log.Info("Disconnected port " + port);
			}
			else
			{
				log.Error("Failed to disconnect port " + port);
			}

			return rc;
		}

		/// <summary>
		/// Passes fixed flags: session vote off, sending and receive display on, serial, battery
		/// and time returned, show numbers on, secret vote off, and mNewOrRepeat 0. keyRange
		/// becomes NumberOfOptions, and messaging is passed as WaitForAck.
		/// </summary>
		public bool StartSingleDigit(byte port, byte keyRange, bool notRevisable, bool submitKey, bool messaging)
		{
			bool rc = Start_SingleDigit(port, false, notRevisable, true, true, true, true, true, submitKey, keyRange, true, false, messaging, 0) == 1;

			if (rc)
			{
				log.Info("Started single digit on port " + port);

				// Resets the base timer only after the start succeeded. A reset failure is logged
				// but does not change the returned result.
				if (Reset_Time(port) != 1)
				{
					log.Error("Failed to reset timer on port " + port);
				}
			}
			else
			{
				log.Error("Failed to start single digit voting on port " + port);
			}

			return rc;
		}

		/// <summary>
		/// MinLen 1 and MaxLen 3 limit entries to one to three digits. Symbols and NoRepeat are
		/// off, and keyRange is the option count. As in the other start methods, a successful start
		/// is followed by a timer reset.
		/// </summary>
		public bool StartMultiDigit(byte port, byte keyRange, bool notRevisable, bool messaging)
		{
			bool rc = Start_MultiDigit(port, false, notRevisable, true, true, true, true, true, false, keyRange, true, 1, 3, false, messaging, 0) == 1;

			if (rc)
			{
				log.Info("Started multi digit on port " + port);

				if (Reset_Time(port) != 1)
				{
					log.Error("Failed to reset timer on port " + port);
				}
			}
			else
			{
				log.Error("Failed to start multi digit voting on port " + port);
			}

			return rc;
		}

		/// <summary>
		/// Secret vote and DisVoting are off. abstainEnabled and submitKey control whether the
		/// abstain option and the submission key are available.
		/// </summary>
		public bool StartYNA(byte port, bool notRevisable, bool submitKey, bool abstainEnabled, bool messaging)
		{
			bool rc = Start_YNA(port, false, notRevisable, true, true, true, true, true, submitKey, abstainEnabled, false, messaging, false, 0) == 1;

			if (rc)
			{
				log.Info("Started YNA on port " + port);

				if (Reset_Time(port) != 1)
				{
					log.Error("Failed to reset timer on port " + port);
				}
			}
			else
			{
				log.Error("Failed to start YNA voting on port " + port);
			}

			return rc;
		}

		/// <summary>
		/// Keypad replies to the ping arrive in WndProc as type 2 records in mode 10.
		/// </summary>
		public bool StartPing(byte port)
		{
			bool rc = Start_Ping(port) == 1;

			if (rc)
			{
				log.Info("Started Ping on port " + port);

				if (Reset_Time(port) != 1)
				{
					log.Error("Failed to reset timer on port " + port);
				}
			}
			else
			{
				log.Error("Failed to start pinging on port " + port);
			}

			return rc;
		}

		/// <summary>
		/// The speaker list takes no receive-display flag. messaging is again passed as WaitForAck.
		/// </summary>
		public bool StartSpeakerList(byte port, bool messaging)
		{
			bool rc = Start_SpeakersList(port, false, true, true, true, true, messaging, 0) == 1;

			if (rc)
			{
				log.Info("Started speaker list on port " + port);

				if (Reset_Time(port) != 1)
				{
					log.Error("Failed to reset timer on port " + port);
				}
			}
			else
			{
				log.Error("Failed to start speaker list voting on port " + port);
			}

			return rc;
		}

		/// <summary>
		/// Mode 3 with all three serial bytes zero addresses the message by keypadID alone. The
		/// ANSI copy of the text is freed immediately after AddAMsg returns.
		/// </summary>
		public bool SendMessage(byte port, int keypadID, string message)
		{
			IntPtr ptrMessage = Marshal.StringToHGlobalAnsi(message);
			bool rc = AddAMsg(port, 3, 0, 0, 0, keypadID, ptrMessage) == 1;
			Marshal.FreeHGlobal(ptrMessage);

			if (rc)
			{
				log.Debug("Sent '" + message + "' to keypad " + keypadID + " on port " + port);
			}
			else
			{
				log.Error("Failed to send message on port " + port);
			}

			return rc;
		}

		public bool OpenReceiver(byte port)
		{
			bool rc = Open_Receiver(port) == 1;

			if (rc)
			{
				log.Info("Opened receiver on port " + port);
			}
			else
			{
				log.Error("Failed to open receiver on port " + port);
			}

			return rc;
		}
		
		/// <summary>
		/// Passes KeypadDisMode 2, turns off free text and every display and return flag, and
		/// leaves only canPowerOff to the caller.
		/// </summary>
		public bool StopReceiver(byte port, bool canPowerOff)
		{
			bool rc = Stop_Receiver(port, 2, false, false, false, false, false, false, canPowerOff) == 1;

			if (rc)
			{
				log.Info("Stopped receiver on port " + port);
			}
			else
			{
				log.Error("Failed to stopped receiver on port " + port);
			}

			return rc;
		}

		/// <summary>
		/// Control command 3 with every addressing argument zero. The same zeroed addressing is
		/// used by Backlight.
		/// </summary>
		public bool PowerDownKeypads(byte port)
		{
			bool rc = Control_Command(port, 3, 0, 0, 0, 0, 0, 0, 0, 0) == 1;

			if (rc)
			{
				log.Info("Powered down keypads on port " + port);
			}
			else
			{
				log.Error("Failed control command 3 on port " + port);
			}

			return rc;
		}

		/// <summary>
		/// Control command 4, with parameter 1 to turn the backlight on and 0 to turn it off.
		/// </summary>
		public bool Backlight(byte port, bool enable)
		{
			byte setting = enable ? (byte)1 : (byte)0;
			bool rc = Control_Command(port, 4, setting, 0, 0, 0, 0, 0, 0, 0) == 1;

			if (rc)
			{
				log.Info("Setting backlight to " + setting + " on port " + port);
			}
			else
			{
				log.Error("Failed control command 4 on port " + port);
			}

			return rc;
		}

		/// <summary>
		/// Stop_Down takes the same display arguments as StopReceiver minus the power-off flag, and
		/// they are fixed the same way: mode 2 with everything else off.
		/// </summary>
		public bool StopBroadcasting(byte port)
		{
			bool rc = Stop_Down(port, 2, false, false, false, false, false, false) == 1;

			if (rc)
			{
				log.Info("Stopped broadcasting on port " + port);
			}
			else
			{
				log.Error("Failed to stopped broadcasting on port " + port);
			}

			return rc;
		}

		/// <summary>
		/// Replaces six prompts, then pushes all 24 to the base in one PreSetString call, with
		/// ReceiveMode 0 and zero IDs and serial bytes.
		/// </summary>
		public bool BroadcastPrompts(byte port, string sending, string received, string yes, string no, string abstain, string submit)
		{
			prompts[ 0] = sending; // Sending
			prompts[ 1] = received; // Received
			prompts[ 7] = yes; // Yes
			prompts[ 8] = no; // No
			prompts[ 9] = abstain; // Abstain
			prompts[18] = submit; // Press 'OK' to submit

			// The array has 32 slots, but both loops run to prompts.Length, so only the first 24
			// are allocated and freed. A null argument becomes IntPtr.Zero, which FreeHGlobal
			// accepts.
			IntPtr[] ptrPrompts = new IntPtr[32];

			for (int i = 0; i < prompts.Length; i++)
			{
				 ptrPrompts[i] = Marshal.StringToHGlobalAnsi(prompts[i]);
			}

			bool rc = PreSetString(port, ptrPrompts[ 0], ptrPrompts[ 1], ptrPrompts[ 2], ptrPrompts[ 3], ptrPrompts[ 4], ptrPrompts[ 5], ptrPrompts[ 6], ptrPrompts[ 7], ptrPrompts[ 8], ptrPrompts[ 9], ptrPrompts[10], ptrPrompts[11], ptrPrompts[12], ptrPrompts[13], ptrPrompts[14], ptrPrompts[15], ptrPrompts[16], ptrPrompts[17], ptrPrompts[18], ptrPrompts[19], ptrPrompts[20], ptrPrompts[21], ptrPrompts[22], ptrPrompts[23], 0, 0, 0, 0, 0, 0, 0) == 1;

			for (int i = 0; i < prompts.Length; i++)
			{
				Marshal.FreeHGlobal(ptrPrompts[i]);
			}

			if (rc)
			{
				log.Info("Broadcasting prompts on port " + port);
			}
			else
			{
				log.Error("Failed to broadcast prompts on port " + port);
			}

			return rc;
		}

		/// <summary>
		/// Every message, including WM_RF419, is still passed on to base.WndProc at the end. LParam
		/// points to a 5-byte header followed by null-terminated ANSI text, and WParam carries the
		/// port.
		/// </summary>
		protected override void WndProc(ref Message msg)
		{
			if (msg.Msg == WM_RF419)
			{
				// The port value goes through long and is then truncated to its low byte.
				byte port = (byte)(long)msg.WParam;

				byte[] bytes = new byte[5];
				Marshal.Copy(msg.LParam, bytes, 0, 5);
				// The first header byte selects the record type handled by the switch below.
				byte bRec = bytes[0];

				string message = Marshal.PtrToStringAnsi(msg.LParam + 5);

				log.Debug("Received message on port " + port + ": B1=" + bRec + ", message=" + message);

				switch (bRec)
				{
					case 2:
					{
						// The keypad ID is built from the low 7 bits of header bytes 1 and 2. For
						// example, bytes 0x81 and 0x05 give 1*32+5 = 37.
						int id = (bytes[1] & 0x7F) * 32 + (bytes[2] & 0x7F);
						// The keypad mode is the low 7 bits of header byte 4.
						int mode = bytes[4] & 0x7F;

						// In modes 1 to 6 the text is laid out as: characters 0 to 5 a hex time, 6
						// to 11 the serial, 12 and 13 the battery, and 14 onward the vote. Text
						// shorter than 14 characters makes the Substring calls throw. For example,
						// "00001A0012AB307" gives time 26, serial "0012AB", battery "30" and vote
						// "7".
						if (mode >= 1 && mode <= 6)
						{
							string sn = message.Substring(6, 6);
							string batt = message.Substring(12, 2);
							string vote = message.Substring(14);

							// A lone ":" vote is reported as "0".
							if (vote == ":")
								vote = "0";

							int voteTime = 0;
							try
							{
								// Parses hex digits without a 0x prefix. Any parse failure leaves
								// voteTime at 0.
								voteTime = int.Parse(message.Substring(0, 6), System.Globalization.NumberStyles.AllowHexSpecifier);
							}
							catch (Exception)
							{
								// ignore
							}

							log.Debug("Received keypad message: mode=" + mode + ", ID=" + id + ", SN=" + sn + ", vote=" + vote + ", time=" + voteTime + ", battery=" + batt);

							if (KeypadDataReceived != null)
							{
								int batteryVolts = 3;
								int.TryParse(batt, out batteryVolts);
								KeypadDataReceived(this, new KeypadDataReceivedEventArgs(port, id, sn, vote, voteTime, batteryVolts));
							}
						}
						else if (mode == 10) // Ping response
						{
							// For ping responses the serial sits at characters 14 to 19 and the
							// battery at 20 and 21. vote is everything from position 14 onward, so
							// it includes both. The time is reported as 0.
							string sn = message.Substring(14, 6);
							string batt = message.Substring(20, 2);
							string vote = message.Substring(14);

							log.Debug("Received keypad message: mode=" + mode + ", ID=" + id + ", SN=" + sn + ", vote=" + vote + ", battery=" + batt);

							if (KeypadDataReceived != null)
							{
								int batteryVolts = 3;
								int.TryParse(batt, out batteryVolts);
								KeypadDataReceived(this, new KeypadDataReceivedEventArgs(port, id, sn, vote, 0, batteryVolts));
							}
						}

						break;
					}

					case 7:
					{
						// Types 7 and 8 are only logged. No event is raised for them.
						int id = (bytes[1] & 0x7F) * 32 + (bytes[2] & 0x7F);

						log.Debug("Received broadcast response '" + message + "' from keypad " + id);
						break;
					}

					case 8:
					{
						int id = (bytes[1] & 0x7F) * 32 + (bytes[2] & 0x7F);

						log.Debug("Received command response '" + message + "' from keypad " + id);
						break;
					}

					case 9:
					{
						int id = (bytes[1] & 0x7F) * 32 + (bytes[2] & 0x7F);

						log.Debug("Received broadcast status: " + message);

						// Fires only for exactly seven characters whose first three match the last
						// three, for example "012/012". The character at index 3 is not compared.
						if (message.Length == 7 &&
							BroadcastLap != null &&
							message.Substring(0, 3) == message.Substring(4))
						{
							BroadcastLap(this, new RF419EventArgs(port, 0));
						}

						break;
					}

					case 10: // Base ID response
					{
						// Drops the first character and parses the rest as a decimal integer. For
						// example, five-character text ending in 1234 gives base ID 1234, and
						// non-digit text throws.
						int baseID = Convert.ToInt32(message.Substring(1));

						log.Debug("Received base ID " + baseID);

						if (BaseIDReceived != null)
							BaseIDReceived(this, new RF419EventArgs(port, baseID));
						break;
					}
				}
			}

			base.WndProc(ref msg);
		}

		/// <summary>
		/// Releases the registration made by Set_Hnd_MsgNo in the constructor. A failure is only
		/// logged.
		/// </summary>
		private void RF419_FormClosed(object sender, FormClosedEventArgs e)
		{
			bool rc = CloseHnd();

			if (rc)
			{
				log.Debug("Closed proxy");
			}
			else
			{
				log.Error("Failed to dispose resources");
			}
		}
	}
}
