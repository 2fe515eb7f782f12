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
	class CandidateList : VotingClass
	{
		#region Public properties
		/// <summary>
		/// Attendance (list submitters)
		/// </summary>
		public override string Result { get { return string.Empty; } }
		#endregion Public properties

		#region Public interface
		/// <summary>
		/// Creates a ballot list of candidates in a specified order.
		/// </summary>
		/// <param name="device">EvdaRioInteract object</param>
		/// <param name="arg">1) Comma separated list of candidates.
		/// 2) REST/REPLYPlus/Web address for voter authentication
		/// 3) A semicolon-disqualified list of accepted voter IDs</param>
		/// <param name="secretKey">Used for API authenthication and voter ID encryption</param>
		public CandidateList(VotingDevice device, string arg, string secretKey)
		{
			AppType = VotingAppType.CandidateList;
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
				// The client created here is not kept.
				new RestSharp.RestClient(restUrl);
			}

			// Four items per line #1 (type), #2 (total), #3 (per page), #4 (pages)
			Data = dataArg[0];
			// Clear old data
			authorizedVoters = new SortedSet<int>();
			// Clear does nothing in this class, so the call only keeps the same setup order as the
			// other voting classes.
			Clear();
		}
		#endregion Public interface

		#region Protected/private methods
		/// <summary>
		/// Clears all votes in the current application.
		/// </summary>
		public override void Clear()
		{
		}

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
			// This list takes no votes; every key is refused.
			return false;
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
		/// The select list of current votes in serialized data form (JSON). Channel becomes the Transponder ID
		/// </summary>
		/// <returns>Exported list of votes</returns>
		public override string GetVotes()
		{
			return string.Empty;
		}
		#endregion Protected/private methods
	}
}
