/*
 * Lists the voting application kinds and the vote states stored per voter.
 */
namespace VoteCollector.Voting
{
	internal enum VotingAppType { None, YesNoAbstain, SingleDigit, MultiDigit, SpeakerList, Ping, NumericElection, NamedElection, CandidateList }

	internal enum Vote : byte { Unauthorized, Yes, No, Abstain, NotVoted };
}
