/// <summary>
/// The room's currentState values, the raw numbers that GameManager switches on; the state after
/// the vote is Score.
/// </summary>
public enum GameState
{
    WaitingOtherPlayersToConnect = 1,
    Explanation = 2,
    MakeProposition = 3,
    MakeVote = 5,
    Score = 6,
}
