/*
 * Plays parts of a round through Play's helpers. It checks that the photos reach their questions
 * and that the TV moves to the vote once all are in. It also checks that votes appear as stickers
 * under a photo, that the next question starts with none, and that the phone's vote button shows
 * the same image as the TV. Other tests cover the database staying untouched after the end screens
 * and the menu's fake player connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class RoundTests
{
    [Fact]
    public void EachPhotoReachesItsQuestionAndTheTvMovesOnOnceAllAreIn()
    {
        Session session = Play.Open();
        string code = session.Start("Alice", "Bob", "Carol");
        session.SendPhotos(3);
        // propositionTime is 60 s: only the photos can end the wait this soon.
        session.Until(() => session.Do("show tv").Contains("voting page"), 10);
        // For three players the TV's show output must hold exactly three "(green)" marks.
        Assert.Equal(3, Regex.Matches(session.Do("show tv"), @"\(green\)").Count);
        // Each photo URL holds its owner's id between slashes, so each photo was stored under its
        // own player.
        Assert.All(Play.Room(code).questions.Values.SelectMany(x => x.propositions.Values), x => Assert.Contains($"/{x.owner.id}/", x.photoUrl));
    }

    [Fact]
    public void AVoteShowsUnderItsPhotoAndTheNextQuestionStartsClean()
    {
        Session session = Play.Open();
        string code = session.Start("Alice", "Bob", "Carol");
        // A 3 s vote keeps the first question open for both votes and for the sticker checks.
        session.Find<VotingPage>("tv", "voting page").votingTime = 3;
        session.SendPhotos(3);
        // Two votes at once, each phone still without the other's.
        session.Until(() => session.OnEveryPhone("VotePicture", 3));
        session.Do("tap 2 Vote0");
        session.Do("tap 3 Vote0");
        PropositionFrame frame = session.Find<PropositionFrame>("tv", "Proposition1");
        // Stickers lists the voter names in grid order, so both votes must be kept, in the order
        // Bob then Carol.
        session.Until(() => Stickers(frame) == "Bob,Carol" && frame.picture.texture);
        Assert.Equal(2, Play.Room(code).questions[0].propositions[0].voters.Length);

        Texture first = frame.picture.texture;
        // The frame's texture changes when the next question is shown, and its stickers must then
        // be cleared.
        session.Until(() => frame.picture.texture != first);
        Assert.Equal("", Stickers(frame));
        Image photo = session.Find<Image>("1", "Vote0");
        // Phone 1's first vote button must show the same pixels as the TV's frame for the new
        // question.
        session.Until(() => photo.sprite.texture.GetPixels32().SequenceEqual(((Texture2D)frame.picture.texture).GetPixels32()));
    }

    [Fact]
    public void EveryPhoneShowsTheEndScreenAfterTheLastQuestion()
    {
        Session session = Play.Open();
        session.PlayToTheEnd("Alice", "Bob");
        // The TV ends the vote once, and then writes nothing more.
        string database = Path.Combine(Firebase.LocalData.folder, "database.json");
        // The write time is taken after every phone shows EndGame. If it is unchanged after 0.3 s
        // of frames, nothing more was written.
        DateTime written = File.GetLastWriteTimeUtc(database);
        session.Wait();
        Assert.Equal(written, File.GetLastWriteTimeUtc(database));
    }

    [Fact]
    public void FakePlayerConnectionShowsTheWaitingRoom()
    {
        Session session = Play.Open();
        session.Do("phone");
        session.Until(() => session.Do("show 1").Contains("HomeConnection"));
        session.Do("menu 1 Fake Player Connection");
        // No polling is needed: the menu item shows the waiting room within the same Do call.
        Assert.Contains("WaitingRoom", session.Do("show 1"));
    }

    static string Stickers(PropositionFrame _frame)
    {
        // Reads each child of playerGrid in order and takes its VoterSticker's name label.
        return string.Join(",", _frame.playerGrid.Cast<Transform>().Select(x => x.GetComponent<VoterSticker>().playerNameLabel.text));
    }
}
