/*
 * Tests the voting classes directly on a NoDevice, with no collector or dispatcher. Vote wraps
 * ReceiveVote with a fixed serial and fixed trailing arguments and returns whether the vote was
 * accepted. The tests cover how Prepare turns a keypad list or range into voters, how each mode
 * validates its values and options string, and how results and vote JSON come out.
 */
using System;
using VoteCollector.Devices;
using VoteCollector.Voting;
using Xunit;

namespace VoteCollector.Tests
{
    public class VotingClassTests
    {
        static bool Vote(VotingClass app, int transponder, int keypad, string value)
        {
            return app.ReceiveVote(transponder, keypad, "SN", value, 0, 3);
        }

        [Fact]
        public void RangesAndListsAuthorizeVoters()
        {
            var app = new YesNoAbstain(new NoDevice(), null, null);
            // Read as pairs, 1001..1010 gives 10 and 2001..2005 gives 5, so 15 voters. Of the
            // three votes only transponder 2, keypad 3 is accepted.
            Assert.True(app.Prepare(new[] { 1001, 1010, 2001, 2005 }, true));
            Assert.Equal(15, app.VotersCount);
            Assert.Equal(new[] { 1001, 1010, 2001, 2005 }, app.GetVoterRange());
            Assert.True(Vote(app, 2, 3, "Y"));
            Assert.False(Vote(app, 3, 1, "Y"));
            Assert.False(Vote(app, 0, 3, "Y"));

            // Each of these ranges is refused, and the first two cases show that a refused Prepare
            // leaves VotersCount at 0.
            Assert.False(app.Prepare(new[] { 1, 5, 1001, 1005 }, true));
            Assert.Equal(0, app.VotersCount);
            Assert.False(app.Prepare(new[] { 1, 5, 7 }, true));
            Assert.Equal(0, app.VotersCount);
            Assert.False(app.Prepare(new[] { 1000, 1005 }, true));
            Assert.False(app.Prepare(1, 1005));
            Assert.False(app.Prepare(5, 1));

            // With false the array is a plain keypad list, and GetVoterRange reports its lowest
            // and highest keypads, 3 and 12.
            Assert.True(app.Prepare(new[] { 12, 3, 7 }, false));
            Assert.Equal(new[] { 3, 12 }, app.GetVoterRange());
            Assert.True(Vote(app, 4, 7, "1"));
            Assert.False(Vote(app, 0, 8, "1"));
        }

        [Fact]
        public void YesNoAbstainTakesOneValidVoteUnlessRevisable()
        {
            var app = new YesNoAbstain(new NoDevice(), null, null);
            app.Prepare(1, 3);
            app.Start(false);
            // "4" and "X" are refused, and a second vote from keypad 1 is refused without
            // revision; the accepted votes give 1,0,1,1.
            Assert.False(Vote(app, 0, 1, "4"));
            Assert.False(Vote(app, 0, 1, "X"));
            Assert.True(Vote(app, 0, 1, "Y"));
            Assert.False(Vote(app, 0, 1, "N"));
            Assert.True(Vote(app, 0, 2, "3"));
            Assert.Equal(new[] { 1, 0, 1, 1 }, app.GetResult());

            // Start resets the received count. Because this vote is revisable, keypad 1's "2"
            // replaces its Y, leaving Y:0, N:1.
            app.Start(true);
            Assert.Equal(0, app.ReceivedVotesCount);
            Assert.True(Vote(app, 0, 1, "Y"));
            Assert.True(Vote(app, 0, 1, "2"));
            Assert.Equal("Y:0, N:1, A:0", app.Result);
            app.Stop();
        }

        [Fact]
        public void SingleDigitWithTenOptionsCountsZeroAsTheFirst()
        {
            // With ten options "0" is the first slot and "9" the last (index 9), while "10" is
            // refused.
            var app = new SingleDigit(new NoDevice(), "10", null);
            app.Prepare(1, 3);
            app.Start(false);
            Assert.True(Vote(app, 0, 1, "0"));
            Assert.True(Vote(app, 0, 2, "9"));
            Assert.False(Vote(app, 0, 3, "10"));
            Assert.StartsWith("0:1, 1:0", app.Result);
            Assert.Equal(1, app.GetResult()[9]);

            // With three options "0" and "4" are refused and "3" lands in index 2; eleven options
            // throw.
            var three = new SingleDigit(new NoDevice(), "3", null);
            three.Prepare(1, 3);
            Assert.False(Vote(three, 0, 1, "0"));
            Assert.False(Vote(three, 0, 1, "4"));
            Assert.True(Vote(three, 0, 1, "3"));
            Assert.Equal(new[] { 0, 0, 1 }, three.GetResult());
            Assert.Throws<ArgumentException>(() => new SingleDigit(new NoDevice(), "11", null));
        }

        [Fact]
        public void MultiDigitLimitsTheLength()
        {
            // Values longer than three digits are refused, and an options string of 13 throws.
            var app = new MultiDigit(new NoDevice(), "3", null);
            app.Prepare(1, 2);
            Assert.False(Vote(app, 0, 1, "1234"));
            Assert.True(Vote(app, 0, 1, "123"));
            Assert.Equal("{\"1\":\"123\"}", app.GetVotes());
            Assert.Throws<ArgumentException>(() => new MultiDigit(new NoDevice(), "13", null));
        }

        [Fact]
        public void ElectionsCheckSeatsAndCandidates()
        {
            // "2:5" packs 2 seats into the high byte and 5 candidates into the low byte, 0x0205.
            // More seats than candidates or 100 candidates throw, and non-numeric seats give
            // FormatException.
            Assert.Equal(0x0205, new NumericElection(new NoDevice(), "2:5", null).Options);
            Assert.Throws<ArgumentException>(() => new NumericElection(new NoDevice(), "3:2", null));
            Assert.Throws<ArgumentException>(() => new NumericElection(new NoDevice(), "2:100", null));
            Assert.Throws<FormatException>(() => new NumericElection(new NoDevice(), "x:5", null));

            // "5:1-99" keeps 5 as Options and the rest as Data; 201 seats or an empty list throw.
            var named = new NamedElection(new NoDevice(), "5:1-99", null);
            Assert.Equal(new object[] { 5, "1-99" }, new object[] { named.Options, named.Data });
            Assert.Throws<ArgumentException>(() => new NamedElection(new NoDevice(), "201:1-5", null));
            Assert.Throws<ArgumentException>(() => new NamedElection(new NoDevice(), "5:", null));

            // Keypad 1's second vote "4" replaces "3,7" in the vote JSON, and keypad 3 is outside
            // 1..2.
            named.Prepare(1, 2);
            Assert.True(Vote(named, 0, 1, "3,7"));
            Assert.True(Vote(named, 0, 1, "4"));
            Assert.False(Vote(named, 0, 3, "4"));
            Assert.Equal("{\"1\":\"4\"}", named.GetVotes());
        }
    }
}
