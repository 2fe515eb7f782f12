/*
 * Counts single-number answers from keypads, one per voter, for a question with 1 to 10 options.
 * The constructor reads the option count and an optional REST address from its argument.
 * ReceiveVote checks each value against the authorized voters, the option range and the revision
 * rule, stores accepted answers in votes and the vote logger, and answers the keypad through the
 * device. GetResult tallies the stored numbers per option, which Result labels and GetVotes
 * returns as JSON.
 */
namespace VoteCollector.Voting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using Devices;
    using RestSharp;
    using Newtonsoft.Json;

    /// <summary>
    /// Represents a class for the single-digit application.
    /// A keypad is supposed to send only one number.
    /// </summary>
    internal class SingleDigit : VotingClass
    {
        protected Dictionary<int, int> votes;

        public override int ReceivedVotesCount { get { return votes.Count; } }

        public override string Result
        {
            get
            {
                // Labels start at 0 for ten options, else at 1; with Options 3 and counts [2,0,5]
                // this gives "1:2, 2:0, 3:5".
                int i = Options == 10 ? 0 : 1;
                return String.Join(", ", 
                    from r in GetResult() select (i++) + ":" + r);
            }
        }

        public SingleDigit(VotingDevice device, string arg, string secretKey)
        {
            AppType = VotingAppType.SingleDigit;
            Device = device;
            if (!String.IsNullOrEmpty(secretKey))
            {
                this.secretKey = Encoding.UTF8.GetBytes(secretKey);
            }

            // The argument has the form "options" or "options;url", and int.Parse throws if the
            // first part is not a number.
            string[] args = arg.Split(';');
            if (args.Length >= 2)
            {
                restUrl = args[1];
                new RestClient(restUrl);
            }
            Options = int.Parse(args[0]);
            if (Options < 1 || Options > 10)
            {
                throw new ArgumentException("Argument must be in the range of 1 thru 10.");
            }
            authorizedVoters = new SortedSet<int>();
            votes = new Dictionary<int, int>();

            Clear();
        }

        /// <summary>
        /// Clears all saved votes and ID's.
        /// </summary>
        public override void Clear()
        {
            votingStartTime = votingStopTime = new DateTime();
            votes.Clear();
            voteLogger.Clear();
        }

        /// <summary>
        /// Records the specified vote
        /// </summary>
        /// <param name="keypadID">ID of the keypad</param>
        /// <param name="value">Value of the vote</param>
        public override bool ReceiveVote(int transponderID, int keypadID, string serialNumber, string value, int timeStamp, int batteryLevel)
        {
            // When MinVoter is above 1000, the transponder is folded into the ID: transponder 2,
            // keypad 15 gives 2015.
            int voterID = (MinVoter > 1000) ? transponderID * 1000 + keypadID : keypadID;

            if (!authorizedVoters.Contains(voterID))
            {
                // A null text asks the device for its rejection message; Engage, for example,
                // shows its rejected text.
                Device.SendMessage(null, voterID);
                return false;
            }
            if (!Int32.TryParse(value, out int number))
            {
                Device.SendMessage(null, voterID);
                return false;
            }

            int minAnswer = (Options == 10) ? 0 : 1;
            int maxAnswer = Math.Min(Options, 9); //votes for 10 are expected in keypad number 0
            if (number < minAnswer || number > maxAnswer)
            {
                Device.SendMessage(null, voterID);
                return false;
            }

            // A voter's first answer is always taken; later answers replace it only when revision
            // is allowed.
            if (!votes.ContainsKey(voterID) || canReviseVote)
            {
                votes[voterID] = number;
                // The logged vote is flagged as new only when a REST address was given.
                voteLogger.Write(voterID, serialNumber, number.ToString(), timeStamp, batteryLevel, restUrl != null);
                Device.SendMessage(string.Empty, voterID);
                return true;
            }
            else
            {
                Device.SendMessage(null, voterID);
                return false;
            }
        }

        /// <summary>
        /// Returns the result of a voting.
        /// </summary>
        public override int[] GetResult()
        {
            int[] results = new int[Options];

            int number = (Options == 10) ? 0 : 1;
            foreach (int vote in votes.Values)
            {                
                // Ten options keep key 0 at index 0; otherwise answer 1 goes to index 0, so answer
                // 3 of 4 counts at index 2.
                results[vote - number]++;
            }

            return results;
        }

        public override string GetVotes()
        {
            return JsonConvert.SerializeObject(votes);
        }
    }
}
