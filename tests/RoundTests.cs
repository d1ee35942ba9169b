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
        Assert.Equal(3, Regex.Matches(session.Do("show tv"), @"\(green\)").Count);
        Assert.All(Play.Room(code).questions.Values.SelectMany(x => x.propositions.Values), x => Assert.Contains($"/{x.owner.id}/", x.photoUrl));
    }

    [Fact]
    public void AVoteShowsUnderItsPhotoAndTheNextQuestionStartsClean()
    {
        Session session = Play.Open();
        session.Start("Alice", "Bob", "Carol");
        session.Find<VotingPage>("tv", "voting page").votingTime = 3;
        session.SendPhotos(3);
        session.Until(() => session.Do("tap 2 Vote0") == "");
        PropositionFrame frame = session.Find<PropositionFrame>("tv", "Proposition1");
        session.Until(() => Stickers(frame) == "Bob" && frame.picture.texture);

        Texture first = frame.picture.texture;
        session.Until(() => frame.picture.texture != first);
        Assert.Equal("", Stickers(frame));
        Image photo = session.Find<Image>("1", "Vote0");
        session.Until(() => photo.sprite.texture.GetPixels32().SequenceEqual(((Texture2D)frame.picture.texture).GetPixels32()));
    }

    [Fact]
    public void EveryPhoneShowsTheEndScreenAfterTheLastQuestion()
    {
        Play.Open().PlayToTheEnd("Alice", "Bob");
    }

    [Fact]
    public void FakePlayerConnectionShowsTheWaitingRoom()
    {
        Session session = Play.Open();
        session.Do("phone");
        session.Until(() => session.Do("show 1").Contains("HomeConnection"));
        session.Do("menu 1 Fake Player Connection");
        Assert.Contains("WaitingRoom", session.Do("show 1"));
    }

    static string Stickers(PropositionFrame _frame)
    {
        return string.Join(",", _frame.playerGrid.Cast<Transform>().Select(x => x.GetComponent<VoterSticker>().playerNameLabel.text));
    }
}
