/*
 * Records numeric-election ballots without tallying them: each authorized voter's latest raw
 * keypad value is kept, so Result is empty and GetResult returns no counts. Accepted votes also go
 * to the vote logger, flagged for posting when a REST URL was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using RestSharp;
using VoteCollector.Devices;

namespace VoteCollector.Voting
{
  class NumericElection : VotingClass
  {
    protected Dictionary<int, string> votes;

    public override int ReceivedVotesCount { get { return votes.Count; } }
    public override string Result { get { return string.Empty; } }

    public NumericElection(VotingDevice device, string arg, string secretKey)
    {
      AppType = VotingAppType.NumericElection;
      Device = device;
      if (!string.IsNullOrEmpty(secretKey))
        this.secretKey = Encoding.UTF8.GetBytes(secretKey);
      // Arg is 'seats:candidates', optionally followed by ';' and the REST URL.
      string[] args = arg.Split(';');
      if (args.Length >= 2)
      {
        restUrl = args[1];
        new RestClient(restUrl);
      }

      int seats = 0, candidates = 0;
      var seatsCandidates = args[0].Split(':');
      if (seatsCandidates.Length == 2)
      {
        seats = int.Parse(seatsCandidates[0]);
        candidates = int.Parse(seatsCandidates[1]);
      }
      if (seats < 1 || candidates < 1 || seats > candidates || candidates > 99)
        throw new ArgumentException("Argument must be in the form 'seats:candidates' with seats and candidates being a number from 1 to 99 and seats <= candidates.");

      // Seats go in the high byte and candidates in the low byte: 3 seats of 10 candidates give
      // 3*256+10 = 778.
      Options = (seats << 8) | candidates;
      authorizedVoters = new SortedSet<int>();
      votes = new Dictionary<int, string>();
      Clear();
    }

    public override void Clear()
    {
      votingStartTime = votingStopTime = default(System.DateTime);
      votes.Clear();
      voteLogger.Clear();
    }

    public override bool ReceiveVote(int transponderID, int keypadID, string serialNumber, string value, int timeStamp, int batteryLevel)
    {
      // When MinVoter is above 1000, IDs encode transponder*1000+keypad, so transponder 2 with
      // keypad 15 gives 2015; otherwise the keypad ID is used alone.
      int voterID = MinVoter > 1000 ? transponderID * 1000 + keypadID : keypadID;
      if (!authorizedVoters.Contains(voterID))
      {
        Device.SendMessage(null, voterID);
        return false;
      }

      // A repeat vote overwrites the earlier value, and the value is not checked against the
      // candidate count.
      votes[voterID] = value;
      voteLogger.Write(voterID, serialNumber, value, timeStamp, batteryLevel, restUrl != null);

      return true;
    }

    public override int[] GetResult()
    {
      return new int[] { };
    }

    public override string GetVotes()
    {
      return JsonConvert.SerializeObject(votes);
    }
  }
}
