namespace VoteCollector.Voting
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    using Devices;
    using RestSharp;

    /// <summary>
    /// Represents a class for the ping-app.
    /// </summary>
    internal class Ping : VotingClass
    {
        /// <summary>
        /// A ping produces no tally, so the result text is always empty.
        /// </summary>
        public override string Result { get { return String.Empty; } }

        public Ping(VotingDevice device, string arg, string secretKey)
        {
            AppType = VotingAppType.Ping;
            Device = device;
            if (!String.IsNullOrEmpty(secretKey))
            {
                this.secretKey = Encoding.UTF8.GetBytes(secretKey);
            }

            restUrl = arg;
            if (restUrl != null)
            {
                // The client is created and dropped at once; only restUrl decides whether votes
                // are flagged as new.
                new RestClient(restUrl);
            }
            authorizedVoters = new SortedSet<int>();

            Clear();
        }

        /// <summary>
        /// Clears all saved votes.
        /// </summary>
        public override void Clear()
        {
            voteLogger.Clear();
        }

        /// <summary>
        /// Records the specified vote.
        /// </summary>
        /// <param name="keypadID">ID of the keypad</param>
        /// <param name="value">Value of the vote</param>
        public override bool ReceiveVote(int transponderID, int keypadID, string serialNumber, string value, int timeStamp, int batteryLevel)
        {
            // Every keypad is logged without any authorization check, and a later ping from the
            // same keypad replaces the earlier one. Entries are flagged as new only when a REST
            // URL was given.
            voteLogger.Write(keypadID, serialNumber, value, timeStamp, batteryLevel, restUrl != null);
            return true;
        }

        /// <summary>
        /// The result of the ping cannot be an array.
        /// </summary>
        public override int[] GetResult()
        {
            return new int[0];
        }

        public override string GetVotes()
        {
            return String.Empty;
        }
    }
}
