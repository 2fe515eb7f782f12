namespace VoteCollector.Voting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;

    /// <summary>
    /// Represents the vote logger of the app
    /// </summary>
    internal class VoteLogger
    {
        public struct Vote
        {
            public int id;
            public string sn;
            public string value;
            public int ts;
            public int bl;
            [JsonIgnore]
            public string time;
            [JsonIgnore]
            public bool isNew;
        }

        /// <summary>
        /// Keyed by voter ID, so a later vote from the same voter replaces the earlier one and at
        /// most one vote per voter is kept.
        /// </summary>
        protected Dictionary<int, Vote> log = new Dictionary<int, Vote>();

        /// <summary>
        /// Gets the number of new votes since last transmission.
        /// </summary>
        public int NewVoteCount
        {
            // Counts only votes still flagged as new; the flag is cleared by SerializeNewVotes.
            get { return log.Values.Count(v => v.isNew); }
        }

        /// <summary>
        /// Stores the specified vote in the log.
        /// </summary>
        public void Write(int voterID, string serialNumber, string value, int timeStamp, int batteryLevel, bool isNew = false)
        {
            // Overwrites any earlier entry for this voter, including its isNew flag, and stamps
            // the local receive time.
            log[voterID] = new Vote
            {
                id  = voterID,
                sn  = serialNumber,
                value = value,
                ts  = timeStamp,
                bl  = batteryLevel,
                time = DateTime.Now.ToString("HH:mm:ss.fff"),
                isNew = isNew
            };
        }

        /// <summary>
        /// Returns the vote stored for the specified voter.
        /// </summary>
        public Vote Read(int voterID)
        {
            Vote vote;

            // An unknown voter yields a default Vote: id 0, null strings, isNew false.
            log.TryGetValue(voterID, out vote);

            return vote;
        }

        /// <summary>
        /// Erases all logged votes.
        /// </summary>
        public void Clear()
        {
            log.Clear();
        }

        /// <summary>
        /// Returns a string containing all logged votes in JSON format.
        /// </summary>
        public string GetSerializedData()
        {
            return JsonConvert.SerializeObject(log.Values);
        }

        /// <summary>
        /// Returns a string containing all new votes in JSON format.
        /// </summary>
        public string SerializeNewVotes()
        {
            // The new votes are copied into a list first, because the loop below clears the flag
            // on the stored entries.
            var newVotes = log.Values.Where(v => v.isNew).ToList();

            // Vote is a struct, so each entry has to be read, changed and written back; changing
            // the local copy alone would leave the log unchanged. The keys are copied with ToList
            // because the loop assigns into the dictionary.
            foreach (var id in log.Keys.ToList())
            {
                Vote vote = log[id];
                vote.isNew = false;
                log[id] = vote;
            }

            // time and isNew are left out of the JSON by JsonIgnore.
            return JsonConvert.SerializeObject(newVotes);
        }
    }
}
