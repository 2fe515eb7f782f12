/*
 * Base class for one voting session: it holds the authorized voter IDs, the start and stop times,
 * and an optional REST endpoint and HMAC key, while subclasses decide how a keypad value counts.
 * Callers Prepare the voter set, Start the session, pass each keypad reading to ReceiveVote, then
 * Stop. While the session runs, a dispatcher timer posts the logger's new votes as one JSON body
 * every two seconds. PostVote sends a single vote and relays any reply text to that keypad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Threading;
using Newtonsoft.Json;
using RestSharp;
using VoteCollector.Devices;
using log4net;

namespace VoteCollector.Voting
{
  abstract class VotingClass
  {
    private static readonly ILog log = LogManager.GetLogger("Voting");

    protected VoteLogger voteLogger = new VoteLogger();

    protected SortedSet<int> authorizedVoters;
    protected DateTime votingStartTime;
    protected DateTime votingStopTime;
    protected string restUrl;
    protected byte[] secretKey;
    protected bool canReviseVote;
    private DispatcherTimer postTimer;

    public VotingAppType AppType { get; protected set; }
    public VotingDevice Device { get; protected set; }
    public int Options { get; protected set; }
    public string Data { get; protected set; }
    public int VotersCount { get { return authorizedVoters.Count; } }
    /// <summary>
    /// Both return 0 for an empty set; a MinVoter above 1000 is what subclasses use to choose
    /// transponder-coded IDs.
    /// </summary>
    public int MinVoter { get { return authorizedVoters.Count > 0 ? authorizedVoters.Min<int>() : 0; } }
    public int MaxVoter { get { return authorizedVoters.Count > 0 ? authorizedVoters.Max<int>() : 0; } }
    public abstract string Result { get; }

    public virtual int ReceivedVotesCount { get; protected set; }
    public DateTime VotingTime { get { return votingStopTime; } }
    public int VotingDuration 
    {
      // Zero ticks mean not started or not stopped: before Start the duration is 0, while running
      // it counts seconds up to now, and after Stop it counts up to the stop time.
      get { return votingStartTime.Ticks == 0 ? 0 :
        (int)((votingStopTime.Ticks == 0 ? DateTime.Now : votingStopTime) - votingStartTime).TotalSeconds;}
    }

    public abstract void Clear();
    public abstract bool ReceiveVote(int transponderID, int keypadID, string serialNumber, string value, int timeStamp, int batteryLevel);
    public abstract int[] GetResult();
    public abstract string GetVotes();

    /// <summary>
    /// With minMaxValues false the array is the voter list itself; otherwise it holds min,max
    /// pairs, so {1001,1010,2001,2005} authorizes 15 voters. An odd length or any invalid pair
    /// empties the set and returns false.
    /// </summary>
    public bool Prepare(int[] voters, bool minMaxValues)
    {
      Clear();

      authorizedVoters = new SortedSet<int>(voters);
      if (!minMaxValues)
        return true;

      if (voters.Length % 2 == 1)
      {
        authorizedVoters = new SortedSet<int>();
        return false;
      }

      for (int i = 0; i < voters.Length; )
      {
        int min = voters[i++];
        int max = voters[i++];
        if (!IsValidVoterRange(min, max))
        {
          authorizedVoters = new SortedSet<int>();
          return false;
        }

        int range = max - min + 1;
        int value = min;
        for (int j=0; j < range; j++)
        {
          authorizedVoters.Add(value++);
        }
      }
      // Rejects a mix of plain keypad IDs below 1000 with transponder-coded IDs, because
      // ReceiveVote decodes IDs one way for the whole set.
      if (MinVoter / 1000 == 0 && MaxVoter / 1000 > 0)
      {
        authorizedVoters = new SortedSet<int>();
        return false;
      }
      return true;
    }

    /// <summary>
    /// Authorizes every ID from min to max inclusive within one thousand block; an invalid range
    /// leaves the set empty and returns false.
    /// </summary>
    public bool Prepare(int minVoterID, int maxVoterID)
    {
      Clear();

      authorizedVoters = new SortedSet<int>();
      if (!IsValidVoterRange(minVoterID, maxVoterID))
        return false;

      int votersCount = maxVoterID - minVoterID + 1;
      int value = minVoterID;
      for (int j = 0; j < votersCount; j++)
      {
        authorizedVoters.Add(value++);
      }
      return true;
    }

    public void Start(bool canReviseVote)
    {
      // Starting again after an earlier start discards that session's votes and log first.
      if (votingStartTime.Ticks > 0)
        Clear();

      votingStartTime = DateTime.Now;
      votingStopTime = default(DateTime);
      this.canReviseVote = canReviseVote;

      if (postTimer != null)
        postTimer.Stop();
      postTimer = new DispatcherTimer(DispatcherPriority.Normal);
      postTimer.Interval = new TimeSpan(0, 0, 0, 2);
      postTimer.Tick += postTimer_Tick;
      postTimer.Start();
    }

    public void Stop()
    {
      votingStopTime = DateTime.Now;
      postTimer.Stop();
    }

    public string GetVoteLog()
    {
      return voteLogger.GetSerializedData();
    }

    /// <summary>
    /// Collapses the voters into one min,max pair per thousand block that holds any voter:
    /// {1001..1010, 3001..3005} gives [1001,1010,3001,3005], and block 2 is skipped. Gaps inside a
    /// block are not represented.
    /// </summary>
    public int[] GetVoterRange()
    {
      if (VotersCount == 0)
        return new int[0];

      var voterRange = new List<int>();

      int minTransponder = MinVoter / 1000;
      int maxTransponder = MaxVoter / 1000;
      for (int i = minTransponder; i <= maxTransponder; i++)
      {
        var q = from v in authorizedVoters where v >= i * 1000 && v < (i + 1) * 1000 select v;
        if (q.Count() > 0)
        {
          voterRange.Add(q.First());
          voterRange.Add(q.Last());
        }
      }
      return voterRange.ToArray();
    }

    /// <summary>
    /// With a key, the text is wrapped as JSON {message, hmac}, where hmac is the Base64
    /// HMAC-SHA256 of its UTF-8 bytes; without a key the text is returned unchanged.
    /// </summary>
    public string AddHMAC(string message)
    {
      if (secretKey != null)
      {
        var json = new Dictionary<string, string>();
        using (HMACSHA256 hmac = new HMACSHA256(secretKey))
        {
          byte[] hashValue = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));

          json["message"] = message;
          json["hmac"] = Convert.ToBase64String(hashValue);
        }
        return JsonConvert.SerializeObject(json);
      }
      return message;
    }

    /// <summary>
    /// Both ends must share a thousand block, the minimum's keypad part must be nonzero, and max
    /// must be at least min: 2001..2050 passes, while 1999..2001 and 2000..2005 fail.
    /// </summary>
    protected bool IsValidVoterRange(int min, int max)
    {
      return min / 1000 == max / 1000 && min % 1000 > 0 && max >= min;
    }

    protected void PostVote(int voterID, string serialNumber, string value, int timeStamp, int batteryLevel)
    {
      if (restUrl == null)
        return;
      
      var client = new RestClient(restUrl);
      var request = new RestRequest(voterID + "/", Method.POST);
      request.AddParameter("sn", serialNumber);
      request.AddParameter("time", timeStamp);
      request.AddParameter("value", value);
      request.AddParameter("battery", batteryLevel);
      request.AddParameter("elapsed", VotingDuration);
      request.AddParameter("votes", ReceivedVotesCount);
      // The authenticated string is the timestamp, serial number, voter ID and value, concatenated
      // in that order.
      request.AddParameter("auth", AddHMAC(timeStamp.ToString() + serialNumber + voterID.ToString() + value));
      
      if (!string.IsNullOrEmpty(Device.Language))
        request.AddHeader("Accept-Language", Device.Language);

      client.ExecuteAsync(request, delegate(IRestResponse response)
      {
        // Failures are only logged. A status code of 0 means no HTTP response arrived, so the
        // transport status and error text are appended instead.
        if (response.StatusCode != HttpStatusCode.OK || response.ResponseStatus != ResponseStatus.Completed)
        {
          string text = "Failed to post vote. ";
          if ((int)response.StatusCode > 0)
            text += " HTTP status: " + (int)response.StatusCode + " " + response.StatusCode;
          if ((int)response.StatusCode == 0 || response.StatusCode == HttpStatusCode.OK)
            text += " Response status: " + response.ResponseStatus + ". " + response.ErrorMessage;
          log.Error(text);
          return;
        }

        // Reply text comes from a JSON object's 'data' string, else from a JSON string, else from
        // the raw body, and is sent to the voter's keypad when it is non-empty.
        if (!string.IsNullOrWhiteSpace(response.Content))
        {
          string text = string.Empty;
          try
          {
            object data;
            JsonConvert.DeserializeObject<Dictionary<string, object>>(response.Content).TryGetValue("data", out data);
            text = data as string;
          }
          catch (JsonException)
          {
            try
            {
              text = JsonConvert.DeserializeObject<string>(response.Content);
            }
            catch (JsonException)
            {
              text = response.Content;
            }
          }
          if (!string.IsNullOrEmpty(text))
            Device.SendMessage(text, voterID);
        }
      });
    }

    void postTimer_Tick(object sender, EventArgs e)
    {
      // Nothing is sent while the logger reports no new votes.
      if (voteLogger.NewVoteCount == 0)
        return;
      log.Info("Posting new votes: " + voteLogger.NewVoteCount);
      
      var client = new RestClient(restUrl);
      var request = new RestRequest("/", Method.POST);
      if (!string.IsNullOrEmpty(Device.Language))
        request.AddHeader("Accept-Language", Device.Language);

      // The batch is the logger's new votes, HMAC-wrapped when a key is set, sent as the raw JSON
      // request body.
      string json = AddHMAC(voteLogger.SerializeNewVotes());
      request.AddParameter("application/json; charset=utf-8", json, ParameterType.RequestBody);

      client.ExecuteAsync(request, delegate(IRestResponse response)
      {
        if (response.StatusCode != HttpStatusCode.OK || response.ResponseStatus != ResponseStatus.Completed)
        {
          string text = "Failed to post vote. ";
          if ((int)response.StatusCode > 0)
            text += " HTTP status: " + (int)response.StatusCode + " " + response.StatusCode;
          if ((int)response.StatusCode == 0 || response.StatusCode == HttpStatusCode.OK)
            text += " Response status: " + response.ResponseStatus + ". " + response.ErrorMessage;
          log.Error(text);
        }
      });
    }
  }
}
