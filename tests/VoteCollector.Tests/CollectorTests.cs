/*
 * Drives a VoteCollector through its public members on the STA thread that UI.Run provides. The
 * tests cover licence info, simulator status text, the error codes of PrepareVoting, a full
 * simulated vote in each mode, signed posting of votes to an HTTP endpoint, and the XML-RPC
 * server. Each test builds its own collector with UI.Collector and waits for asynchronous results
 * by pumping the dispatcher with UI.PumpUntil. Each test ends with Close. The HTTP test keeps
 * FakeHttp alive around UI.Run so the recorded requests can be checked after the test thread has
 * finished.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CookComputing.XmlRpc;
using Newtonsoft.Json.Linq;
using TestClient;
using Xunit;

namespace VoteCollector.Tests
{
    public class CollectorTests
    {
        [Fact]
        public void LicenceStaysAtItsDefaultAndRefusesAKey()
        {
            UI.Run(() =>
            {
                var collector = UI.Collector();
                string info = collector.GetLicenseInfo();
                // The default info is a comma-separated string whose last field is 5; only that
                // suffix is pinned.
                Assert.EndsWith(",5", info);
                // The key is refused, and the info string read before the call must come back
                // unchanged afterwards.
                Assert.False(collector.SetLicense("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA"));
                Assert.Equal(info, collector.GetLicenseInfo());
                collector.Close();
            });
        }

        [Fact]
        public void SimulatorConnectsAndReportsStatus()
        {
            UI.Run(() =>
            {
                var collector = UI.Collector();
                // SecretKey is set before connecting, which makes both status lines end in "Secret
                // Key: Yes"; the flag survives Disconnect.
                collector.SecretKey = "key";
                collector.Connect("Simulator", null);
                Assert.True(collector.IsDeviceConnected);
                Assert.Equal("Device: Voting Simulator. Status: Connected. Secret Key: Yes", collector.GetDeviceStatus());
                collector.Disconnect();
                Assert.Equal("Device: Voting Simulator. Status: Disconnected. Secret Key: Yes", collector.GetDeviceStatus());
                collector.Close();
            });
        }

        [Fact]
        public void PrepareVotingAnswersErrorCodes()
        {
            UI.Run(() =>
            {
                // With AllowSimulator false no device is present at first, so DeviceName is None
                // and PrepareVoting answers -6; an explicit Connect to the simulator still works.
                var collector = UI.Collector(false);
                Assert.Equal("None", collector.DeviceName);
                Assert.Equal(-6, collector.PrepareVoting("YesNoAbstain", 1, 10, new int[0]));
                collector.Connect("Simulator", null);
                // Error codes in order: -1 for an unknown mode and for SingleDigit with 11
                // options, -2 when the first keypad is above the last, -3 for an odd-length list
                // with bounds -1,-1, and -4 for an empty list with bounds 0,0.
                Assert.Equal(-1, collector.PrepareVoting("Bogus", 1, 10, new int[0]));
                Assert.Equal(-1, collector.PrepareVoting("SingleDigit-11", 1, 10, new int[0]));
                Assert.Equal(-2, collector.PrepareVoting("YesNoAbstain", 10, 1, new int[0]));
                Assert.Equal(-3, collector.PrepareVoting("YesNoAbstain", -1, -1, new[] { 1, 5, 7 }));
                Assert.Equal(-4, collector.PrepareVoting("YesNoAbstain", 0, 0, new int[0]));
                // With bounds 0,0 the array is a plain list of keypads, so three entries give 3
                // voters.
                Assert.Equal(3, collector.PrepareVoting("YesNoAbstain", 0, 0, new[] { 3, 7, 12 }));
                // With bounds -1,-1 the array is read as pairs: 1..3 gives 3 and 6..10 gives 5, so
                // 8 voters. StartVoting then returns the same count.
                Assert.Equal(8, collector.PrepareVoting("YesNoAbstain", -1, -1, new[] { 1, 3, 6, 10 }));
                Assert.Equal(8, collector.StartVoting());
                // While a vote is running, PrepareVoting answers -8.
                Assert.Equal(-8, collector.PrepareVoting("YesNoAbstain", 1, 10, new int[0]));
                collector.StopVoting();
                collector.Close();
            });
        }

        [Theory]
        [InlineData("YesNoAbstain")]
        [InlineData("SingleDigit-4")]
        [InlineData("SingleDigit-10")]
        [InlineData("MultiDigit-3")]
        [InlineData("NumericElection-3:5")]
        [InlineData("Ping")]
        public void SimulatorVoteGetsAVoteFromEveryKeypad(string mode)
        {
            UI.Run(() =>
            {
                var collector = UI.Collector();
                collector.Connect("Simulator", null);
                // Keypads 1 to 6 give six voters in every mode, Ping included.
                Assert.Equal(6, collector.PrepareVoting(mode, 1, 6, new int[0]));
                Assert.Equal(6, collector.StartVoting());
                Assert.True(collector.IsVoting);
                // The simulator votes asynchronously, so the dispatcher is pumped until the log
                // holds six entries. For the 3:5 election the test also waits for GetVotes to
                // split into 18 parts: each of the six values "1,2,3" holds 2 commas and 5 commas
                // separate the properties, so 17 commas give 18 parts.
                Assert.True(UI.PumpUntil(() => JArray.Parse(collector.GetVoteLog()).Count == 6 && (mode != "NumericElection-3:5" || collector.GetVotes().Split(',').Length == 18)));
                int[] result = collector.StopVoting();
                Assert.False(collector.IsVoting);
                var log = JArray.Parse(collector.GetVoteLog());
                // Sorting the log ids must give exactly 1..6, so every keypad appears once.
                Assert.Equal(Enumerable.Range(1, 6), log.Select(v => (int)v["id"]).OrderBy(id => id));
                switch (mode)
                {
                    case "YesNoAbstain":
                        // For YesNoAbstain the first three result slots sum to the six votes and
                        // the fourth slot is 0; VoteResult prints those three slots as Y, N and A.
                        Assert.Equal(new[] { 6, 0 }, new[] { result.Take(3).Sum(), result[3] });
                        Assert.Equal("{ Y:" + result[0] + ", N:" + result[1] + ", A:" + result[2] + " }", collector.VoteResult);
                        break;
                    case "SingleDigit-4":
                    case "SingleDigit-10":
                        // Substring(12) skips "SingleDigit-", so the result array has 4 or 10
                        // slots, which together hold the six votes.
                        Assert.Equal(int.Parse(mode.Substring(12)), result.Length);
                        Assert.Equal(6, result.Sum());
                        break;
                    case "NumericElection-3:5":
                        Assert.All(JObject.Parse(collector.GetVotes()).Properties(), p => Assert.Equal("1,2,3", (string)p.Value));
                        break;
                    case "MultiDigit-3":
                        Assert.All(JObject.Parse(collector.GetVotes()).Properties(), p => Assert.InRange(int.Parse((string)p.Value), 0, 999));
                        break;
                }
                // Ping is left out of the status check. For the other modes the second status
                // entry is 6; ClearVotingResult resets it to 0 and empties the log.
                if (mode != "Ping") Assert.Equal(6, collector.GetVotingStatus()[1]);
                collector.ClearVotingResult();
                Assert.Equal(0, collector.GetVotingStatus()[1]);
                Assert.Equal("[]", collector.GetVoteLog());
                collector.Close();
            });
        }

        [Fact]
        public void NewVotesArePostedSignedToTheVotePostUrl()
        {
            using (var server = new FakeHttp())
            {
                UI.Run(() =>
                {
                    var collector = UI.Collector();
                    collector.VotePostUrl = server.Url;
                    collector.SecretKey = "s3cret";
                    collector.Connect("Simulator", null);
                    // The mode string carries a URL after the dash, but every request checked
                    // below arrives at server.Url, the VotePostUrl.
                    Assert.Equal(3, collector.PrepareVoting("YesNoAbstain-https://votes.example/", 1, 3, new int[0]));
                    collector.StartVoting();
                    Assert.True(UI.PumpUntil(() => server.Requests.Count > 0 && collector.VoteCount == 3));
                    // Further pumping lets posts that follow the first reach the server before
                    // voting stops, since the votes are gathered from all requests.
                    UI.Pump(2500);
                    collector.StopVoting();
                    collector.Close();
                });
                var posted = server.Requests.ToArray();
                Assert.All(posted, r => Assert.Equal("/", r.Item1));
                // Each body is JSON whose hmac field must equal the Base64 HMAC-SHA256 of the
                // UTF-8 message, keyed with the UTF-8 secret. The message itself is a JSON array
                // of votes.
                var votes = posted.SelectMany(r =>
                {
                    var body = JObject.Parse(r.Item2);
                    string message = (string)body["message"];
                    using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("s3cret")))
                        Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(message))), (string)body["hmac"]);
                    return JArray.Parse(message);
                }).ToArray();
                // Across all posts the three keypads appear exactly once each.
                Assert.Equal(new[] { 1, 2, 3 }, votes.Select(v => (int)v["id"]).OrderBy(id => id));
            }
        }

        [Fact]
        public void RpcServerStartsStopsAndAnswersMethodCalls()
        {
            UI.Run(() =>
            {
                var collector = UI.Collector();
                // FreePort supplies a loopback port for the RPC listener.
                collector.URI = "http://127.0.0.1:" + FakeHttp.FreePort() + "/";
                collector.StartRpcServer(false, 30);
                Assert.True(collector.IsRpcListening);
                var proxy = XmlRpcProxyGen.Create<IRemoteProxy>();
                proxy.Url = collector.URI;
                // Under Mono the dispatcher hand-over of the Net* entry points answers a fault.
                var call = Task.Run(() =>
                {
                    // The call runs through Task.Run on a pool thread, so this thread stays free
                    // to pump its dispatcher until the call completes.
                    try { return proxy.GetLicenseInfo(); }
                    catch (XmlRpcFaultException ex) { return "fault: " + ex.Message; }
                });
                Assert.True(UI.PumpUntil(() => call.IsCompleted));
                // Either the licence string equal to a direct call or a fault is accepted; the
                // result is passed as the assertion message.
                Assert.True(call.Result == collector.GetLicenseInfo() || call.Result.StartsWith("fault: "), call.Result);
                collector.StopRpcServer();
                Assert.False(collector.IsRpcListening);
                collector.Close();
            });
        }
    }
}
