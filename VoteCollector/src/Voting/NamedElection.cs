#region Auto-generated using statements and namespace declaration
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using VoteCollector.Devices;
#endregion Auto-generated using statements and namespace declaration
namespace VoteCollector.Voting
{
	/// <summary>
	/// Runs and manages a ballot election by unique candidate name.
	/// </summary>
	class NamedElection : VotingClass
	{
		#region Protected fields
		/// <summary>
		/// Stores the latest vote for each user. Includes blank votes.
		/// </summary>
		protected Dictionary<int, string> votes;
		#endregion Protected fields

		#region Public properties
		/// <summary>
		/// Total number of entries for this election. Overrides returning the log list.
		/// </summary>
		public override int ReceivedVotesCount
		{
			get
			{
				return votes.Count;
			}
		}
		/// <summary>
		/// Attendance (list submitters)
		/// </summary>
		public override string Result { get { return string.Empty; } }
		#endregion Public properties

		#region Public interface
		/// <summary>
		/// Creates a ballot list of candidates in a specified order.
		/// </summary>
		/// <param name="device">VotingDevice object</param>
		/// <param name="arg">1) Args separated with a colon, "5:1-99" for 5 winners, candidates 1-99
		/// 2) REST/REPLYPlus/Web address for voter authentication
		/// 3) A semicolon-disqualified list of accepted voter IDs</param>
		/// <param name="secretKey">Used for API authenthication and voter ID encryption</param>
		public NamedElection(VotingDevice device, string arg, string secretKey)
		{
			AppType = VotingAppType.NamedElection;
			Device = device;
			// Encryption key, when set
			if (!string.IsNullOrEmpty(secretKey))
			{
				this.secretKey = Encoding.UTF8.GetBytes(secretKey);
			}

			string[] dataArg = arg.Split(';');
			if (dataArg.Length >= 2)
			{
				// We have a URL to validate voter IDs
				restUrl = dataArg[1];
				new RestSharp.RestClient(restUrl);
			}

			int seats = 0;
			string candidates = string.Empty;
			string[] parts = dataArg[0].Split(':');
			if (parts.Length == 2)
			{
				// int.Parse throws on a non-numeric seat count, such as "x:1-5", before the range
				// check below.
				seats = int.Parse(parts[0]);
				candidates = parts[1];
			}
			// Seats must be from 1 to 200 and the candidate range must not be empty; "5:1-99"
			// gives 5 seats for candidates 1 to 99.
			if (seats < 1 || seats > 200 || candidates.Length == 0)
			{
				throw new ArgumentException("Argument must be in the form 'seats:candidates' " +
				 "with seats being a number from 1 to 200" +
				 "and candidates being a range of candidate numbers, e.g. '1-5,6,8-10'");
			}
			Options = seats;
			Data = candidates;
			// Clear old data
			authorizedVoters = new SortedSet<int>();
			votes = new Dictionary<int, string>();
			Clear();
		}

		/// <summary>
		/// Clears all votes in the current application.
		/// </summary>
		public override void Clear()
		{
			// Stop vote counting if in progress
			votingStartTime = votingStopTime = default(DateTime);
			votes.Clear();
			voteLogger.Clear();
		}
		#endregion Public interface

		#region Device/Protected event handling
		/// <summary>
		/// Validates and stores each vote received from a hand-held device.
		/// </summary>
		/// <param name="transponderID">Transponder ID number, zero if unknown</param>
		/// <param name="keypadID">Keypad ID number</param>
		/// <param name="serialNumber">Keypad serial number (optional)</param>
		/// <param name="value">Actual key value or ball count</param>
		/// <param name="timeStamp">Processing rate timestamp from voting unit</param>
		/// <param name="batteryLevel">Keypad battery percentage 0 to 100%.</param>
		/// <returns>True when the vote action completes successfully</returns>
		public override bool ReceiveVote(int transponderID, int keypadID, string serialNumber, string value, int timeStamp, int batteryLevel)
		{
			// Determine vote key from combination of transponder ID and channel with zero check
			int voterID = MinVoter > 1000 ? transponderID * 1000 + keypadID : keypadID;
			// Ignore unauthorized keypads with lockout message
			if (!authorizedVoters.Contains(voterID))
			{
				// A null text goes to the refused keypad as the lockout message.
				Device.SendMessage(null, voterID);
				return false;
			}

			// Update current record and save log info
			votes[voterID] = value;
			voteLogger.Write(voterID, serialNumber, value, timeStamp, batteryLevel, restUrl != null);
			return true;
		}

		/// <summary>
		/// Current results sent as a collection of pairs, period then value.
		/// </summary>
		/// <returns>Array of result values</returns>
		public override int[] GetResult()
		{
			return new int[0];
		}

		/// <summary>
		/// The select list of current votes in serialized data form (JSON).
		/// </summary>
		/// <returns>Exported list of votes</returns>
		public override string GetVotes()
		{
			// The dictionary is serialized as a JSON object keyed by voter ID.
			return JsonConvert.SerializeObject(votes);
		}
		#endregion Device/Protected event handling
	}
}
