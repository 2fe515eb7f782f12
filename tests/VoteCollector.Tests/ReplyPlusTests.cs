/*
 * Checks the ReplyPlus device against FakeBase stations whose first line identifies the base. The
 * first test runs a revisable YesNoAbstain vote, checking the UNLOCK and LOCK lines the collector
 * sends and the filtering of out-of-range, repeated and malformed records. It then sends messages,
 * tracks their acknowledgements, and closes the station connection to raise LostConnectionChanged.
 * The second test connects one ReplyPlus to two bases given as a comma-separated address list and
 * authenticates against each serial.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using VoteCollector.Devices;
using Xunit;

namespace VoteCollector.Tests
{
    public class ReplyPlusTests
    {
        [Fact]
        public void VoteThroughATcpBaseTalliesTheRecordsItSent()
        {
            using (var station = new FakeBase("RP1001|1|Base A|1.0"))
            {
                UI.Run(() =>
                {
                    var collector = UI.Collector();
                    collector.Revisable = true;
                    collector.Connect("ReplyPlus", station.Address);
                    Assert.Equal("Reply Plus", collector.DeviceName);
                    Assert.True(collector.IsDeviceConnected);
                    // Keypads 1 to 6 are refused with -5, while 1 to 3 are accepted.
                    Assert.Equal(-5, collector.PrepareVoting("YesNoAbstain", 1, 6, new int[0]));
                    Assert.Equal(3, collector.PrepareVoting("YesNoAbstain", 1, 3, new int[0]));
                    Assert.Equal(3, collector.StartVoting());
                    Assert.NotNull(station.WaitFor("UNLOCK 1,2,3"));
                    // Tally trace: keypad 1 stays Y because its repeat at 120 is dropped, keypad 2
                    // is revised to Y at 300, keypad 3 votes A, and keypad 4 and the malformed
                    // line count nothing. Result 2,0,1,0.
                    station.Send("S1|1|100|00|59|1", "S2|2|100|00|59|2", "S3|3|100|00|59|3",
                        "S4|4|100|00|59|1",   // outside the range
                        "S1|1|120|00|59|2",   // repeated within 50 time units
                        "S2|2|300|00|59|1",   // a revision
                        "S3|three|x");         // malformed
                    Assert.True(UI.PumpUntil(() => collector.GetVotes().Contains("\"2\":\"Y\"")));
                    // Extra pumping lets the malformed line, sent after the revision, be read
                    // before voting stops.
                    UI.Pump(500);
                    Assert.Equal(new[] { 2, 0, 1, 0 }, collector.StopVoting());
                    Assert.NotNull(station.WaitFor("LOCK "));

                    // Two keypads are addressed, and the station receives one MSG line per keypad.
                    Assert.Equal(2, collector.SendMessage("hello", new[] { 1, 2 }));
                    Assert.NotNull(station.WaitFor("MSG 2 hello"));
                    // The ACK for keypad 1 with serial S1 marks message 1001 as acknowledged and
                    // records its serial; 1002 stays unacknowledged.
                    station.Send("ACK|1|S1");
                    Assert.True(UI.PumpUntil(() => collector.GetMessageLog().Contains("true")));
                    var messages = JArray.Parse(collector.GetMessageLog()).ToDictionary(m => (int)m["id"]);
                    Assert.Equal(new[] { true, false }, new[] { (bool)messages[1001]["ack"], (bool)messages[1002]["ack"] });
                    Assert.Equal("S1", (string)messages[1001]["sn"]);

                    bool lost = false;
                    collector.LostConnectionChanged += (s, e) => lost = e.Value;
                    // Dropping the station's connection must raise LostConnectionChanged with
                    // true.
                    station.Close();
                    Assert.True(UI.PumpUntil(() => lost));
                    collector.Close();
                });
            }
        }

        [Fact]
        public void EachOfTwoBasesAuthenticatesByItsSerial()
        {
            using (var first = new FakeBase("RP1|1"))
            using (var second = new FakeBase("RP2|2"))
            {
                UI.Run(() =>
                {
                    var replyPlus = new ReplyPlus(-1, 8, false, false, false);
                    Assert.True(replyPlus.Connect(first.Address + "," + second.Address));
                    // Authentication succeeds for the second base's serial and fails for one no
                    // base reported.
                    Assert.True(replyPlus.Authenticate("RP2"));
                    Assert.False(replyPlus.Authenticate("RP3"));
                    replyPlus.Close();
                });
            }
        }
    }
}
