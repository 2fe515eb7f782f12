/*
 * Simulates a voting device by raising keypad events from a dispatcher timer instead of reading
 * hardware. Calls must go Connect, then PrepareVoting, then StartVoting: PrepareVoting stores the
 * app type, option count and keypad range, and StartVoting starts a 20 ms timer. Each tick either
 * walks the keypads in order or picks a random one, then raises KeypadDataReceived with a
 * generated vote. StopVoting halts the timer, and Close stops voting before disconnecting.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using log4net;
using VoteCollector.Voting;

namespace VoteCollector.Devices
{
	class Simulator : VotingDevice
	{
		static readonly ILog log = LogManager.GetLogger("Simulator");

		public override event EventHandler<KeypadDataReceivedEventArgs> KeypadDataReceived;

		int minKeypad;
		int maxKeypad;
		int currentKeypad;
		int seat;
		DispatcherTimer timer;
		int delay;
		Random random;
		VotingAppType appType;
		bool keypadRandomized;
		int options;
		System.Diagnostics.Stopwatch stopWatch;

		public Simulator(bool keypadRandomized)
		{
			Name = "Voting Simulator";
			IsConnected = IsVoting = false;
			this.keypadRandomized = keypadRandomized;
			random = new Random();
		}

		public override bool? Connect(string hosts = null)
		{
			if (IsConnected == false)
			{
				IsConnected = true;
				log.Info("Connected to Simulator.");
			}
			return IsConnected;
		}

		public override bool? Disconnect()
		{
			if (IsConnected == true)
			{
				IsConnected = false;
				log.Info("Disconnected from Simulator.");
			}
			return IsConnected;
		}

		public override bool Authenticate(string id)
		{
            return true;
		}

        public override bool PrepareVoting(VotingAppType appType, int options, string data, int[] keypadRange)
        {
            if (IsConnected == false || IsVoting == true)
                return false;
            this.appType = appType;
            this.options = options;
			// Only the last three digits are kept, so a range of 3005 to 3020 becomes 5 to 20.
			minKeypad = keypadRange[0] % 1000;
			maxKeypad = keypadRange[1] % 1000;
			ReadyToVote = true;
            return ReadyToVote;
        }

        public override bool? StartVoting(bool revisable)
		{
			if (IsConnected == true && IsVoting == false && ReadyToVote == true)
			{
				// Starts one below the range because each tick increments before sending, so the
				// first vote comes from minKeypad.
				currentKeypad = minKeypad - 1;
				seat = 1;
				timer = new DispatcherTimer(DispatcherPriority.Normal);
				int interval = 20;
				timer.Interval = new TimeSpan(0, 0, 0, 0, interval);
				// Fifty ticks of 20 ms are skipped, so the first vote arrives about one second
				// after voting starts.
				delay = 1000 / interval;
				timer.Tick += timer_Tick;
				timer.Start();
				IsVoting = true;
				stopWatch = System.Diagnostics.Stopwatch.StartNew();
			}
			return IsVoting;
		}

		public override void StopVoting()
		{
			if (IsVoting == true)
			{
				timer.Stop();
				stopWatch.Stop();
				stopWatch = null;
				IsVoting = false;
			}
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
			StopVoting();
            Disconnect();
		}

		void timer_Tick(object sender, EventArgs e)
		{
			if (delay > 0)
			{
				delay--;
				return;
			}
			if (keypadRandomized)
			{
				currentKeypad = random.Next(minKeypad, maxKeypad + 1);
			}
			else
			{
				// For numeric elections the upper byte of options is the seat count. With options
				// >> 8 equal to 3, the keypads are walked once for seat 1, again for seat 2 and
				// again for seat 3.
				if (appType == VotingAppType.NumericElection && currentKeypad >= maxKeypad && seat < options >> 8)
				{
					seat++;
					currentKeypad = minKeypad - 1;
				}
				// In sequential mode the timer stops itself after the last keypad, but IsVoting
				// stays true until StopVoting is called. Randomized mode never reaches this and
				// runs until StopVoting.
				if (currentKeypad >= maxKeypad)
				{
					timer.Stop();
					return;
				}
				currentKeypad++;
			}
			string votes;
			switch (appType)
            {
			case VotingAppType.YesNoAbstain:
				votes = random.Next(1, 4).ToString();
				break;
			case VotingAppType.SingleDigit:
				// With 10 options the tenth answer is sent as 0.
				votes = (random.Next(1, options+1) % 10).ToString();
				break;
			case VotingAppType.MultiDigit:
				// The exponent is capped at 9 because 10^10 does not fit in an int. Leading zeros
				// are not kept, so with options 3 the vote may be "42".
				votes = random.Next((int)Math.Pow(10, Math.Min(options, 9))).ToString();
				break;
			case VotingAppType.NumericElection:
				// For seat 2 this sends "1,2".
				votes = string.Join(",", Enumerable.Range(1, seat));
				break;
			case VotingAppType.Ping:
				votes = "1";
				break;
			default:
				return;
			}
			int batteryLevel = random.Next(3) + 1;
			int timeStamp = (int)stopWatch.ElapsedMilliseconds;
			if (KeypadDataReceived != null)
			{
				// The serial number is the keypad padded to six digits, so keypad 5 becomes
				// "000005". The transponder is always 0.
				KeypadDataReceived(this, new KeypadDataReceivedEventArgs(0, currentKeypad, currentKeypad.ToString("D6"), votes, timeStamp, batteryLevel));
			}
		}
	}
}
