/*
 * Checks that one phone joining a hosted room puts its name on the TV and reaches the waiting
 * room.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void APhoneJoinsAndItsNameShowsOnTheTv()
    {
        Session session = Play.Open();
        session.Join("Alice", session.Host());
        session.Until(() => session.Text("tv", "Player1") == "Alice" && session.Do("show 1").Contains("WaitingRoom"));
    }
}
