/*
 * Collects free-form digit strings, one per authorized voter, instead of tallying options. The
 * constructor reads the maximum digit count and an optional URL from its argument. ReceiveVote
 * checks and stores each entry, and GetVotes returns the entries as JSON, while Result and
 * GetResult stay empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;
using Newtonsoft.Json;

namespace VoteCollector.Voting
{
    internal class MultiDigit : VotingClass
    {
        protected Dictionary<int, string> votes;

        public override int ReceivedVotesCount
        {
            get { return votes.Count; }
        }

        public override string Result
        {
            get { return string.Empty; }
        }

        public MultiDigit(Devices.VotingDevice device, string arg, string secretKey)
        {
			AppType = VotingAppType.MultiDigit;
            Device = device;
			if (!string.IsNullOrEmpty(secretKey))
			{
				this.secretKey = Encoding.UTF8.GetBytes(secretKey);
			}
			// An argument of "4;url" gives Options 4 and sets restUrl. Without a semicolon,
			// restUrl stays null and the logger's last flag is false.
			string[] args = arg.Split(';');
            if (args.Length >= 2)
            {
                this.restUrl = args[1];
                new RestSharp.RestClient(restUrl);
            }
            Options = int.Parse(args[0]);
			if (Options < 1 || Options > 12)
			{
				throw new ArgumentException("Argument must be in the range of 1 thru 12.");
			}
            authorizedVoters = new SortedSet<int>();
			votes = new Dictionary<int, string>();
			Clear();
        }

		public override void Clear()
		{
			votingStartTime = votingStopTime = default(DateTime);
			votes.Clear();
			voteLogger.Clear();
		}

		public override bool ReceiveVote(int transponderID, int keypadID, string serialNumber, string value, int timeStamp, int batteryLevel)
        {
			// When MinVoter exceeds 1000, transponder 3 and keypad 5 give voter 3005; otherwise
			// the keypad alone is the ID.
			int voterID = MinVoter > 1000 ? transponderID * 1000 + keypadID : keypadID;
			if (!authorizedVoters.Contains(voterID))
			{
				Device.SendMessage(null, voterID);
				return false;
			}
			// A value longer than Options digits is rejected, and so is a second vote when
			// revision is off. A revised vote overwrites the earlier one.
			if (value.Length > Options ||
				(votes.ContainsKey(voterID) && !canReviseVote))
			{
				Device.SendMessage(null, voterID);
				return false;
			}
			votes[voterID] = value;
			voteLogger.Write(voterID, serialNumber, value, timeStamp, batteryLevel, restUrl != null);
			Device.SendMessage(string.Empty, voterID);
			return true;
		}

		public override int[] GetResult()
		{
			return new int[] {};
		}

		public override string GetVotes()
		{
			return JsonConvert.SerializeObject(votes);
		}
	}
}
