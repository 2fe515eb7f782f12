/*
 * Exercises the Interact device against FakeBase stations. Connect and Start bring a collector to
 * a running vote. The station then sends keypad lines such as "1|1", and the tests check tallies,
 * vote JSON and the MSG lines the collector writes back. Other tests cancel a connect that is
 * still configuring and check that AutoConnect settles on a default device when no base is found.
 * Collector tests run on the UI thread; the cancel test drives an Interact object from the test
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using VoteCollector.Devices;
using Xunit;

namespace VoteCollector.Tests
{
    public class InteractTests
    {
        /// <summary>
        /// Applies the settings before Connect, then pumps until the connection completes; the
        /// device name must be that of the first Interact base.
        /// </summary>
        static VoteCollector Connect(FakeBase station, Action<VoteCollector> settings)
        {
            var collector = UI.Collector();
            settings(collector);
            collector.Connect("Interact", station.Address);
            Assert.True(UI.PumpUntil(() => collector.IsDeviceConnected));
            Assert.Equal("EvdaRio Interact 1", collector.DeviceName);
            return collector;
        }

        static void Start(VoteCollector collector, string mode, int keypads)
        {
            Assert.Equal(keypads, collector.PrepareVoting(mode, 1, keypads, new int[0]));
            // The bases are configured in the background; the device is ready to vote after that.
            Assert.True(UI.PumpUntil(() => collector.StartVoting() == keypads));
        }

        [Fact]
        public void VotesThroughAnIpBaseGiveTheTallyOfThePresses()
        {
            using (var station = new FakeBase("IA77|5"))
            {
                UI.Run(() =>
                {
                    // Keypad 4 is outside 1..3, so "4|1" is not counted. The tally is 1,1,1,0 and
                    // the votes are 1:Y, 2:A, 3:N.
                    var collector = Connect(station, c => { c.TwoAbstains = true; c.LegacyKeypads = true; });
                    Start(collector, "YesNoAbstain", 3);
                    station.Send("1|1", "2|2", "3|3", "4|1");
                    Assert.True(UI.PumpUntil(() => collector.VoteCount == 3));
                    Assert.Equal(new[] { 1, 1, 1, 0 }, collector.StopVoting());
                    Assert.Equal("{\"1\":\"Y\",\"2\":\"A\",\"3\":\"N\"}", collector.GetVotes());
                    collector.Close();
                });
            }
        }

        [Fact]
        public void ChoicesAndElectionsThroughAnIpBase()
        {
            using (var station = new FakeBase("IA78|6"))
            {
                UI.Run(() =>
                {
                    var collector = Connect(station, c => { });
                    Start(collector, "SingleDigit-4", 3);
                    // B, A and D land in slots 2, 1 and 4, giving 1,1,0,1.
                    station.Send("1|B", "2|A", "3|D");
                    Assert.True(UI.PumpUntil(() => collector.VoteCount == 3));
                    Assert.Equal(new[] { 1, 1, 0, 1 }, collector.StopVoting());

                    Start(collector, "NumericElection-2:5", 2);
                    // The votes end as keypad 1 "2,1" and keypad 2 "1"; the malformed "2|bad|1"
                    // leaves keypad 2 unchanged. The test waits for keypad 1's value before
                    // stopping.
                    station.Send("1|3-2|0", "1|5-1|1", "2|4-1|1", "2|bad|1");
                    Assert.True(UI.PumpUntil(() => collector.GetVotes().Contains("\"1\":\"2,1\"")));
                    collector.StopVoting();
                    // Both sides are parsed and reprinted, so formatting differences don't matter.
                    Assert.Equal(new JObject { ["1"] = "2,1", ["2"] = "1" }.ToString(), JObject.Parse(collector.GetVotes()).ToString());
                    collector.Close();
                });
            }
        }

        [Fact]
        public void SpeakerListPostsEachRequestAndShowsTheReply()
        {
            // A body containing value=2 gets plain text; any other gets JSON whose data field
            // holds the text shown on the keypad.
            using (var server = new FakeHttp { Answer = body => body.Contains("value=2") ? "Come forward" : "{\"data\":\"You are next\"}" })
            using (var station = new FakeBase("IA79|7"))
            {
                UI.Run(() =>
                {
                    var collector = Connect(station, c => { });
                    Start(collector, "SpeakerList-" + server.Url, 4);
                    // Keypad 4 pressing 1 must produce "MSG 4" followed by the data field of the
                    // JSON reply.
                    station.Send("4|1");
                    Assert.NotNull(station.WaitFor("MSG 4 You are next"));
                    // A reply in plain text is shown as it is.
                    station.Send("5|2");
                    Assert.NotNull(station.WaitFor("MSG 5 Come forward"));
                    collector.StopVoting();
                    collector.Close();
                });
                // The first request goes to the keypad's path /4/, and the pressed value appears
                // as the form field value=1.
                var request = server.Requests.First();
                Assert.Equal("/4/", request.Item1);
                Assert.Contains("value=1", request.Item2.Split('&'));
            }
        }

        [Fact]
        public void DisconnectWhileConfiguringCancelsTheConnectAndAReconnectWorks()
        {
            // The second connection's first line is held for 1.5 s, keeping the configuring
            // connection waiting while Disconnect is called.
            using (var station = new FakeBase("IA80|5") { SecondHelloDelay = 1500 })
            {
                var interact = new Interact("en", false, -1, false, false);
                var states = new List<bool?>();
                interact.ConnectionStatusChanged += (s, e) => states.Add(e.IsActive);
                interact.Connect(station.Address);
                // The search has found the base; the connection that configures it waits for the base.
                Thread.Sleep(500);
                // Disconnect during configuring answers false, and no active status is ever
                // reported.
                Assert.False(interact.Disconnect());
                Assert.DoesNotContain(true, states);

                interact.Connect(station.Address);
                // No dispatcher runs on this thread, so SpinWait polls IsConnected for up to 10 s.
                Assert.True(SpinWait.SpinUntil(() => interact.IsConnected == true, 10000));
                interact.Close();
            }
        }

        [Theory]
        [InlineData(true, "Voting Simulator")]
        [InlineData(false, "None")]
        public void AutoConnectWithNoBaseEndsOnTheDefaultDevice(bool allowSimulator, string device)
        {
            UI.Run(() =>
            {
                var collector = UI.Collector(allowSimulator);
                // AutoConnect returns at once; with no base found it ends on the simulator when
                // allowed, otherwise on None and not connected.
                Assert.Equal("in progress", collector.AutoConnect());
                Assert.True(UI.PumpUntil(() => collector.DeviceName == device && collector.IsDeviceConnected == allowSimulator));
                collector.Close();
            });
        }
    }
}
