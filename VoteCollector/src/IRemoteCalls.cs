/*
 * Declares the XML-RPC interface of the vote collector: each method is bound to a wire name under
 * voteCollector and carries a description that the XML-RPC library can publish to callers. A
 * client connects with autoConnect or connect, calls prepareVoting with a mode and keypad set,
 * then startVoting, polls getVotingStatus or getVotingResult, and ends with stopVoting. The
 * message, log and license calls stand beside this flow. Results that are not flat integer arrays
 * come back as JSON strings.
 */
using System.Collections.Generic;
using System.Linq;
using CookComputing.XmlRpc;
using log4net;
using Newtonsoft.Json;
using RestSharp;
using VoteCollector.Devices;
using VoteCollector.Voting;

namespace VoteCollector
{
    public interface IRemoteCalls
    {
        /// <summary>
        /// Clients call the name given in the attribute, so changing that string breaks them, while
        /// renaming the C# method does not.
        /// </summary>
        [XmlRpcMethod("voteCollector.autoConnect", Description = "Detects if a voting device is present and connects to it." + 
            "Returns the name of the connected device or 'in progress'.")]
        string NetAutoConnect();

        [XmlRpcMethod("voteCollector.connect", Description = "Connects to a specific voting device.")]
        void NetConnect([XmlRpcParameter(Description = "Device class name.")] string device,
            [XmlRpcParameter(Description = "List of IP addresses or null to connect via USB.")] string hosts);

        [XmlRpcMethod("voteCollector.disconnect", Description = "Disconnects from voting device.")]
        void NetDisconnect();

        [XmlRpcMethod("voteCollector.getDeviceStatus", Description = "Returns voting device status information.")]
        string NetGetDeviceStatus();

        /// <summary>
        /// The two bounds choose how the list is read. For example, 0 and 0 with {3, 7, 9} allow
        /// exactly those three keypads, and -1 and -1 with {1, 10, 20, 30} allow keypads 1 to 10
        /// and 20 to 30.
        /// </summary>
        [XmlRpcMethod("voteCollector.prepareVoting", Description = "Prepares the voting process. Returns the number of keypads authorized for voting or a negative error code if prepare voting failed.")]
        int NetPrepareVoting([XmlRpcParameter(Description = "Voting mode. Supported modes are: 'YesNoAbstain' and 'SingleDigit-N' with N from 1 to 9.")] string mode,
            [XmlRpcParameter(Description = "Lowest keypad number authorized for voting.")] int minKeypad,
            [XmlRpcParameter(Description = "Highest keypad number authorized for voting.")] int maxKeypad,
            [XmlRpcParameter(Description = "List of keypads authorized for voting (minKeypad and maxKeypad must be 0), or a sequence of min, max values defining multiple keypad ranges (minKeypad and maxKeypad must be -1).")] int[] keypads);

        /// <summary>
        /// As with prepareVoting, a negative return is an error code rather than a count, so
        /// callers must test the sign before using the value.
        /// </summary>
        [XmlRpcMethod("voteCollector.startVoting", Description = "Starts the voting process. Returns the number of keypads authorized for voting or a negative error code if start voting failed.")]
        int NetStartVoting();

        [XmlRpcMethod("voteCollector.stopVoting", Description = "Stops the voting process and returns the current voting results as an array of integers.")]
        int[] NetStopVoting();

        [XmlRpcMethod("voteCollector.sendMessage", Description = "Sends a message to a list of keypads. Returns the number of keypads a message is being sent to or a negative error code if send message failed.")]
        int NetSendMessage([XmlRpcParameter(Description = "Message text.")] string text, [XmlRpcParameter(Description = "List of keypads to send the message to.")] int[] keypads);

        [XmlRpcMethod("voteCollector.clearMessages", Description = "Clears all keypad messages.")]
        void NetClearMessages();

        /// <summary>
        /// The array holds the elapsed seconds first, then the number of participants who have
        /// voted.
        /// </summary>
        [XmlRpcMethod("voteCollector.getVotingStatus", Description = "Returns the elapsed voting duration in seconds and the number of participants that have already voted.")]
        int[] NetGetVotingStatus();

        [XmlRpcMethod("voteCollector.getVotingResult", Description = "Returns the current voting results as an array of integers.")]
        int[] NetGetVotingResult();

        [XmlRpcMethod("voteCollector.clearVotingResult", Description = "Deletes the current voting results.")]
        void NetClearVotingResult();

        /// <summary>
        /// Votes and both logs travel as JSON text rather than XML-RPC structs, so the client must
        /// parse them itself.
        /// </summary>
        [XmlRpcMethod("voteCollector.getVotes", Description = "Returns a dictionary serialized as a JSON string.")]
        string NetGetVotes();

        [XmlRpcMethod("voteCollector.getVoteLog", Description = "Returns a list of logged votes serialized as a JSON string.")]
        string NetGetVoteLog();

        [XmlRpcMethod("voteCollector.getMessageLog", Description = "Returns a list of logged messages serialized as a JSON string.")]
        string NetGetMessageLog();

        [XmlRpcMethod("voteCollector.setLicense", Description = "Applies a license key. Returns true if successful.")]
        bool NetSetLicense(string licenseKey);

        [XmlRpcMethod("voteCollector.getLicenseInfo", Description = "Returns license information: serial number, expiration date, license count.")]
        string NetGetLicenseInfo();
    }
}
