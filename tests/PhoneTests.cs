/*
 * Checks the phone scene from a player's side: the join form's error messages, loading and saving
 * prompts through Firestore seeded from a firestore.json file in the run's own folder, and the
 * square camera preview with its Freeze, Resume and Switch buttons. Each test opens its own
 * Session through Play and drives it with text commands such as "type", "tap", "show" and "menu".
 * Until and Wait advance frames so that asynchronous reads and writes have time to land.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Firebase.Firestore;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PhoneTests
{
    [Fact]
    public void AnEmptyNameAnEmptyCodeAndAnUnknownCodeShowTheirMessageAndJoinNothing()
    {
        Session session = Play.Open();
        session.Do("phone");
        session.Until(() => session.Do("show 1").Contains("HomeConnection"));
        session.Do("type 1 Name");
        // The first Join tap has an empty name. Until keeps tapping until Do returns an empty
        // string, which is when the button can be tapped.
        session.Until(() => session.Do("tap 1 Join") == "");
        Assert.Contains("NameError: You have to put a valid name", session.Do("show 1"));
        session.Do("type 1 Name Alice");
        session.Do("tap 1 Join");
        Assert.Contains("CodeError: You have to put a room code", session.Do("show 1"));
        // Once the name is valid its error goes away, so only the code error is left.
        Assert.DoesNotContain("NameError", session.Do("show 1"));
        session.Do("type 1 Code 0999");
        session.Do("tap 1 Join");
        // 0999 is a well-formed code that names no room. The error only shows after the lookup, so
        // it is polled, and the phone stays on HomeConnection.
        session.Until(() => session.Do("show 1").Contains("CodeError: Error: the room doesn't exists"));
        Assert.Contains("HomeConnection", session.Do("show 1"));
        // Play.Room deserializes "null" when the path holds no value, so a null room means the
        // failed join created nothing.
        Assert.Null(Play.Room("0999"));
    }

    [Fact]
    public void PromptsLoadFromFirestoreAndAnEmptyListIsNotSaved()
    {
        string folder = Play.Folder();
        Directory.CreateDirectory(folder);
        // Two prompts with ids a1 and a2 are seeded before the session opens, so the phone can
        // load them as it starts.
        File.WriteAllText(Path.Combine(folder, "firestore.json"), "{\"prompts\":{\"a1\":{\"fr\":\"Un chat\",\"en\":\"A cat\"},\"a2\":{\"fr\":\"Un chien\",\"en\":\"A dog\"}}}");
        Session session = Play.Open(folder);
        session.Do("phone");
        // Texts sorts the English texts, so the check does not depend on the order in which
        // documents arrive.
        session.Until(() => Texts(session.promptList.prompts) == "A cat,A dog");
        Assert.Equal("a1,a2", string.Join(",", session.promptList.prompts.Select(x => x.id)));

        session.promptList.prompts.Clear();
        session.Do("menu 1 Save Prompt list to Firestore");
        session.Wait();
        // Saving an empty list must leave the collection as it was, still holding 2 documents.
        Assert.Equal(2, FirebaseFirestore.DefaultInstance.Collection("prompts").GetSnapshotAsync().Result.Count);

        // These prompts have no ids. The later load gives exactly "A hat,An apple" and no cat or
        // dog, so a non-empty save replaces the earlier documents.
        session.promptList.prompts.AddRange(new[] { new Prompt { fr = "Un chapeau", en = "A hat" }, new Prompt { fr = "Une pomme", en = "An apple" } });
        session.Do("menu 1 Save Prompt list to Firestore");
        session.Wait();
        session.promptList.prompts.Clear();
        session.Do("menu 1 Load Prompts From Firestore");
        session.Until(() => Texts(session.promptList.prompts) == "A hat,An apple");
    }

    [Fact]
    public void ThePreviewIsSquareFreezeKeepsOneFrameUntilResumeAndSwitchChangesCamera()
    {
        Session session = Play.Open();
        session.Start("Alice", "Bob");
        session.Until(() => session.Do("show 1").Contains("TakePicture"));
        RawImage photo = session.Find<RawImage>("1", "Photo");
        // A Unity object converts to false while it is null, so this waits until the preview has a
        // texture.
        session.Until(() => photo.texture);
        Assert.Equal(photo.texture.width, photo.texture.height);
        Texture live = photo.texture;
        session.Wait();
        // After 0.3 s of frames the preview holds a different texture object, so the live image
        // keeps being replaced.
        Assert.NotSame(live, photo.texture);

        session.Do("tap 1 Freeze");
        // One frame runs after Freeze so the frozen image is in place before it is captured.
        session.Frame();
        Texture frozen = photo.texture;
        session.Wait();
        Assert.Same(frozen, photo.texture);
        session.Do("tap 1 Resume");
        session.Wait();
        Assert.NotSame(frozen, photo.texture);

        Color32 rear = Background(photo.texture);
        session.Do("tap 1 Switch");
        session.Wait();
        // The most common pixel colour of the preview must change once the other camera is in use.
        Assert.NotEqual(rear, Background(photo.texture));
    }

    static string Texts(List<Prompt> _prompts)
    {
        // The English texts are joined with commas in sorted order, giving "A cat,A dog" for the
        // seeded prompts.
        return string.Join(",", _prompts.Select(x => x.en).OrderBy(x => x));
    }

    static Color32 Background(Texture _picture)
    {
        // The cast needs a Texture2D. The most frequent pixel colour wins; for red, red and blue
        // the result is red. On a tie the colour seen first wins, because the sort is stable.
        return ((Texture2D)_picture).GetPixels32().GroupBy(x => x).OrderByDescending(x => x.Count()).First().Key;
    }
}
