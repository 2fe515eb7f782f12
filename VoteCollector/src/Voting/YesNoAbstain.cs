/*
 * Runs a yes/no/abstain vote: each authorized keypad may vote once, or revise its vote when the
 * session allows, and the tally counts Y, N, A and voters who never voted. The constructor takes
 * the whole argument as the REST URL and fixes Options at 3. Accepted votes are stored as letters,
 * logged, and acknowledged to the keypad with an empty message; rejected ones get a null message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using RestSharp;
using VoteCollector.Devices;

namespace VoteCollector.Voting
{
  class YesNoAbstain : VotingClass
    {
    protected Dictionary<int, char> votes;
    readonly char[] yna = { 'U', 'Y', 'N', 'A', '-' }; // "UYNA-"

    public override int ReceivedVotesCount { get { return votes.Count; } }
    public override string Result
    {
      get
      {
        // Reports only the first three counts, such as 'Y:4, N:3, A:1'.
        var result = GetResult();
        return "Y:" + result[0] + ", N:" + result[1] + ", A:" + result[2];
      }
    }

    public YesNoAbstain(VotingDevice device, string arg, string secretKey)
    {
      AppType = VotingAppType.YesNoAbstain;
      Device = device;
      if (!string.IsNullOrEmpty(secretKey))
        this.secretKey =  Encoding.UTF8.GetBytes(secretKey);
      restUrl = arg;
      if (restUrl != null)
      {
        new RestClient(restUrl);
      }
      Options = 3;
      authorizedVoters = new SortedSet<int>();
      votes = new Dictionary<int, char>();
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
      int voterID = MinVoter > 1000 ? transponderID * 1000 + keypadID : keypadID;
      if (!authorizedVoters.Contains(voterID))
      {
        Device.SendMessage(null, voterID);
        return false;
      }

      // Letters map to their codes, so 'Y' and '1' are equivalent; anything outside 1 to 3 after
      // this mapping is rejected.
      switch (value)
      {
        case "Y":
          value = "1";
          break;
        case "N":
          value = "2";
          break;
        case "A":
          value = "3";
          break;
      }

      int voteValue;
      if (!int.TryParse(value, out voteValue))
      {
        Device.SendMessage(null, voterID);
        return false;
      }
      if (voteValue < 1 || voteValue > 3)
      {
        Device.SendMessage(null, voterID);
        return false;
      }

      if (!votes.ContainsKey(voterID) || canReviseVote)
      {
        // Codes 1, 2 and 3 index yna to 'Y', 'N' and 'A'.
        votes[voterID] = yna[voteValue];
        voteLogger.Write(voterID, serialNumber, yna[voteValue].ToString(), timeStamp, batteryLevel, restUrl != null);
        Device.SendMessage(string.Empty, voterID);
        return true;
      }
      Device.SendMessage(null, voterID);
      return false;
    }

    public override int[] GetResult()
    {
      int yes = votes.Values.Count(v => v == 'Y');
      int no = votes.Values.Count(v => v == 'N');
      int abstain = votes.Values.Count(v => v == 'A');
      // Voters with no recorded vote count as void: 10 voters with 4 Y, 3 N and 1 A leave 2 void.
      int void_ = VotersCount - yes - no - abstain;
      return new int[] { yes, no, abstain, void_ };
    }

    public override string GetVotes()
    {
      return JsonConvert.SerializeObject(votes);
    }
  }
}
