/*
 * Checks the two choices on the end screen after a full round. SamePlayers starts a new round in
 * the same room, with the same players in the same order and newly created questions. NewPlayers
 * empties the room, sends every phone back to the join form, and lets whoever joins again start
 * another round. Both tests read the room back from the database with Play.Room.
 */
using System.Linq;
using Xunit;

public class ReplayTests
{
    [Fact]
    public void SamePlayersStartsARoundWithTheSamePlayersAndNewQuestions()
    {
        Session session = Play.Open();
        string code = session.PlayToTheEnd("Alice", "Bob");
        // The first question's creationDate is kept so the later check can show the questions were
        // rebuilt rather than reused.
        double firstQuestions = Play.Room(code).questions[0].creationDate;
        // A 2 s explanation keeps the explanation page up long enough to be seen once the TV
        // leaves the vote.
        session.Find<RoomManager>("tv", "RoomManager").explanationTime = 2;
        session.Do("tap 1 SamePlayers");
        // The TV leaves the last vote for the explanation page.
        session.Until(() => !session.Do("show tv").Contains("voting page"));
        Assert.DoesNotContain("proposition page", session.Do("show tv"));
        Assert.Contains("explanation page", session.Do("show tv"));

        session.Until(() => session.OnEveryPhone("TakePicture", 2));
        // Wait lets late writes land before the room is read back.
        session.Wait();
        Room room = Play.Room(code);
        // currentState is stored as an int, so the enum is cast for the comparison.
        Assert.Equal((int)GameState.MakeProposition, room.currentState);
        Assert.Equal(new[] { "Alice", "Bob" }, room.GetOrderedPlayerList().Select(x => x.name));
        Assert.True(room.questions[0].creationDate > firstQuestions);
    }

    [Fact]
    public void NewPlayersEmptiesTheRoomAndTwoWhoJoinAgainPlay()
    {
        Session session = Play.Open();
        string code = session.PlayToTheEnd("Alice", "Bob", "Carol");
        session.Do("tap 1 NewPlayers");
        // The phones, the TV label and the database change at different moments, so all three are
        // polled together.
        session.Until(() => session.OnEveryPhone("HomeConnection", 3) && session.Text("tv", "Player1") == "Waiting for P1" && Play.Room(code).currentState == (int)GameState.WaitingOtherPlayersToConnect);
        Assert.Empty(Play.Room(code).players);
        Assert.Contains("waiting page", session.Do("show tv"));
        Assert.DoesNotContain("voting page", session.Do("show tv"));
        // Emptying the room keeps its code.
        Assert.Equal(code, session.Text("tv", "RoomCode"));

        // Phone 2, the first to join now, gets Start, and phone 1 no longer has it.
        foreach (string phone in new[] { "2", "1" })
        {
            // Phone 2 joins first under the name Dan2, then phone 1 joins as Dan1.
            session.Do($"type {phone} Name Dan{phone}");
            session.Do($"tap {phone} Join");
            session.Until(() => session.Do($"show {phone}").Contains("WaitingRoom"));
        }
        session.Until(() => session.Do("tap 2 Start") == "");
        session.Until(() => session.OnEveryPhone("TakePicture", 2));
        // With two players there are two questions. Phone 3 did not join again, so it stays out of
        // the round.
        Assert.Equal(2, Play.Room(code).questions.Count);
        Assert.DoesNotContain("TakePicture", session.Do("show 3"));
    }
}
