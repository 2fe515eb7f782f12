/*
 * Declares the remote vote collector's XML-RPC surface, from which the XML-RPC.NET proxy generator
 * builds a client class at runtime. Each method is mapped to a "voteCollector.*" name sent on the
 * wire, and the descriptions travel as metadata. The console program creates one proxy over this
 * interface, sets its Url and calls these methods from its command loop. Its command set lets a
 * user connect, prepare and start voting, poll status and results, and stop.
 */
using CookComputing.XmlRpc;
using System.Collections.Generic;

namespace TestClient
{
    /// <summary>
    /// Inheriting IXmlRpcProxy gives the generated proxy its Url and other transport settings,
    /// which Main sets before any call.
    /// </summary>
    public interface IRemoteProxy : IXmlRpcProxy
    {
        [XmlRpcMethod("voteCollector.autoConnect", Description = "Detects if a voting device is present and connects to it." +
            "Returns the name of the connected device.")]
        string AutoConnect();

        /// <summary>
        /// The console sends an empty string for hosts when the user gives no second parameter.
        /// </summary>
        [XmlRpcMethod("voteCollector.connect", Description = "Connects to a specific voting device.")]
        void Connect(
            [XmlRpcParameter(Description = "Device class name.")]
            string device,
            [XmlRpcParameter(Description = "List of IP addresses or null to connect via USB.")]
            string hosts);

        [XmlRpcMethod("voteCollector.disconnect", Description = "Disconnects from voting device.")]
        void Disconnect();

        [XmlRpcMethod("voteCollector.getDeviceStatus", Description = "Returns voting device status information.")]
        string GetDeviceStatus();

        /// <summary>
        /// The client fills this in two ways. The pv command passes -1 for both bounds with keypads
        /// as min,max pairs, so [1,10,20,30] covers keypads 1 to 10 and 20 to 30. The pv2 command
        /// passes 0 for both bounds with an explicit keypad list.
        /// </summary>
        [XmlRpcMethod("voteCollector.prepareVoting", Description = "Prepares the voting process. Returns the number of keypads " +
            "authorized for voting or a negative error code if prepare voting failed.")]
        int PrepareVoting(
            [XmlRpcParameter(Description = "Voting mode. Supported modes are: 'YesNoAbstain' and 'SingleDigit-N' with N from 1 to 9.")]
            string mode,
            [XmlRpcParameter(Description = "Lowest keypad number authorized for voting.")]
            int minKeypad,
            [XmlRpcParameter(Description = "Highest keypad number authorized for voting.")]
            int maxKeypad,
            [XmlRpcParameter(Description = "List of keypads authorized for voting (minKeypad and maxKeypad must be 0), or a sequence of min, max values defining multiple keypad ranges (minKeypad and maxKeypad must be -1).")]
            int[] keypads);

        [XmlRpcMethod("voteCollector.startVoting", Description = "Starts the voting process. Returns the number of keypads " +
            "authorized for voting or a negative error code if start voting failed.")]
        int StartVoting();

        [XmlRpcMethod("voteCollector.stopVoting", Description = "Stops the voting process and returns the current voting results as an array of integers.")]
        int[] StopVoting();

        /// <summary>
        /// The console builds this keypad list as a consecutive range from one or two numbers.
        /// </summary>
        [XmlRpcMethod("voteCollector.sendMessage", Description = "Sends a message to a list of keypads. Returns the number " +
            "of keypads a message is being sent to or a negative error code if send message failed.")]
        int SendMessage(
            [XmlRpcParameter(Description = "Message text.")]
            string text,
            [XmlRpcParameter(Description = "List of keypads to send the message to.")]
            int[] keypads);

        [XmlRpcMethod("voteCollector.clearMessages", Description = "Clears all keypad messages.")]
        void ClearMessages();

        /// <summary>
        /// Program joins the returned integers with commas, so the two values print as, say,
        /// "42,17".
        /// </summary>
        [XmlRpcMethod("voteCollector.getVotingStatus", Description = "Returns the elapsed voting duration in seconds and the number " +
            "of participants that have already voted.")]
        int[] GetVotingStatus();

        [XmlRpcMethod("voteCollector.getVotingResult", Description = "Returns the current voting results as an array of integers.")]
        int[] GetVotingResult();

        [XmlRpcMethod("voteCollector.clearVotingResult", Description = "Deletes the current voting results.")]
        void ClearVotingResult();

        /// <summary>
        /// The JSON strings from this and GetVoteLog are printed raw by the console, without
        /// parsing.
        /// </summary>
        [XmlRpcMethod("voteCollector.getVotes", Description = "Returns a dictionary serialized as a JSON string.")]
        string GetVotes();
        
        [XmlRpcMethod("voteCollector.getVoteLog", Description = "Returns a list of logged votes serialized as a JSON string.")]
        string GetVoteLog();

        [XmlRpcMethod("voteCollector.setLicense", Description = "Applies a license key. Returns true if successful.")]
        bool SetLicense(string licenseKey);

        [XmlRpcMethod("voteCollector.getLicenseInfo", Description = "Returns license information: serial number, expiration date, license count.")]
        string GetLicenseInfo();
    }
}
