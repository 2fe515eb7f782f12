namespace VoteCollector.Voting
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    using Devices;
    using RestSharp;

    /// <summary>
    /// Represents a class for speaker-list applications.
    /// </summary>
    internal class SpeakerList : VotingClass
    {
        /// <summary>
        /// Speaker requests produce no tally.
        /// </summary>
        public override string Result { get { return string.Empty; } }

        public SpeakerList(VotingDevice device, string arg, string secretKey)
        {
            AppType = VotingAppType.SpeakerList;
            Device = device;
            if (!String.IsNullOrEmpty(secretKey))
            {
                this.secretKey = Encoding.UTF8.GetBytes(secretKey);
            }

            restUrl = arg;
            if (restUrl != null)
            {
                // The client is created and dropped; it has no effect here.
                new RestClient(restUrl);
            }
            authorizedVoters = new SortedSet<int>();

            Clear();
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public override void Clear()
        {
        }

        /// <summary>
        /// Add a new speaker request.
        /// </summary>
        /// <param name="keypadID">ID of the keypad</param>
        /// <param name="value">Value of the vote</param>
        public override bool ReceiveVote(int transponderID, int keypadID, string serialNumber, string value, int timeStamp, int batteryLevel)
        {
            // Requests are passed on directly, with no authorization check and no local storage,
            // so Clear has nothing to erase.
            PostVote(keypadID, serialNumber, value, timeStamp, batteryLevel);
            return true;
        }

        /// <summary>
        /// The result of the speaker list cannot be an array.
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
