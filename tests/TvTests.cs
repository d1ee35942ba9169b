/*
 * Checks the TV scene. The tests cover the four-digit room code and the removal of rooms over an
 * hour old from a seeded database.json, and the title screen's funny line, blue menu and credits
 * message captured from the console. They also check that Exit quits and removes the TV's room and
 * photo folder, and the phone's player from the room it joined.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Firebase.Database;
using Xunit;

public class TvTests
{
    [Fact]
    public void TheTvShowsAFourDigitCodeAndRemovesRoomsOverAnHourOld()
    {
        string folder = Play.Folder();
        Directory.CreateDirectory(folder);
        // ToOADate gives days since 1899-12-30. These rooms are 2 hours and 10 minutes old, one on
        // each side of the one-hour limit.
        double old = DateTime.UtcNow.AddHours(-2).ToOADate(), recent = DateTime.UtcNow.AddMinutes(-10).ToOADate();
        File.WriteAllText(Path.Combine(folder, "database.json"), $"{{\"rooms\":{{\"0001\":{{\"code\":\"0001\",\"creationDate\":{old},\"currentState\":1}},\"0002\":{{\"code\":\"0002\",\"creationDate\":{recent},\"currentState\":1}}}}}}");
        Session session = Play.Open(folder);
        Assert.Matches(new Regex(@"^\d{4}$"), session.Host());
        Assert.Contains("waiting page", session.Do("show tv"));
        // The old room is removed after hosting, and the recent one must stay.
        session.Until(() => Play.Room("0001") == null);
        Assert.NotNull(Play.Room("0002"));
    }

    [Fact]
    public void TheTitleScreenShowsAFunnyLineABlueMenuAndOpensTheCredits()
    {
        Session session = Play.Open();
        session.Host();
        // The line shown must be one of FunnyText's texts.
        Assert.Contains(session.Text("tv", "FunnyText"), session.Find<FunnyText>("tv", "FunnyText").texts);
        Assert.Contains("Menu (image) (blue)", session.Do("show tv"));
        TextWriter console = Console.Out;
        StringWriter printed = new StringWriter();
        // Console output is redirected to capture what Credits prints, then restored before
        // asserting.
        Console.SetOut(printed);
        session.Do("tap tv Credits");
        Console.SetOut(console);
        Assert.Contains("Opening https://example.org/credits", printed.ToString());
    }

    [Fact]
    public void ExitQuitsAndTheTvRemovesItsRoomAndPhotosAndThePhoneItsPlayer()
    {
        string folder = Play.Folder();
        Directory.CreateDirectory(folder);
        // Room 0042 is created now, so the hour-old cleanup leaves it for the phone to join.
        File.WriteAllText(Path.Combine(folder, "database.json"), $"{{\"rooms\":{{\"0042\":{{\"code\":\"0042\",\"creationDate\":{DateTime.UtcNow.ToOADate()},\"currentState\":1}}}}}}");
        Session session = Play.Open(folder);
        string code = session.Host();
        string photos = Path.Combine(folder, "storage", code);
        Directory.CreateDirectory(Path.Combine(photos, "player"));
        // A file is placed in the TV room's storage folder so its removal on Exit can be observed.
        File.WriteAllText(Path.Combine(photos, "player", "photo.png"), "P6");
        // The phone joins the seeded room 0042, not the TV's own room.
        session.Join("Alice", "0042");
        Assert.Single(Play.Room("0042").players);

        session.Do("tap tv Exit");
        Assert.True(UnityEngine.FrameLoop.quitting);
        // The three removals are polled together: the TV's room, its photo folder, and the player
        // in 0042, whose room must itself remain.
        session.Until(() => Play.Room(code) == null && !Directory.Exists(photos) && Play.Room("0042").players.Count == 0);
    }
}
