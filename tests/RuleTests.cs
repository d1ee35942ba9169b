/*
 * Checks game rules, mostly on the model classes directly and some through a played session. These
 * cover name cleaning, how numbered children are read and written in JSON, and listing questions
 * per player. They also cover pairing players across questions, who sees Start, how vote blocks
 * are filled, and prompt lookup by id.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using Xunit;

public class RuleTests
{
    [Fact]
    public void ANameKeepsItsFirstSixteenLettersAndDigits()
    {
        // The accented letter, hyphen, exclamation mark and space are dropped, leaving Zo, 42 and
        // a to m. The first 16 characters (2+2+12) are kept, so the final m is cut.
        Assert.Equal("Zo42abcdefghijkl", new Player("Zoé-42! abcdefghijklm").name);
    }

    [Fact]
    public void NumberedChildrenReadFromAnArrayOrAnObjectAndWriteBackAsAnArray()
    {
        // The array form is read into keys 0 and 1.
        Question question = JsonConvert.DeserializeObject<Question>("{\"propositions\":[{\"photoUrl\":\"a\"},{\"photoUrl\":\"b\"}]}");
        Assert.Equal("a,b", string.Join(",", new[] { 0, 1 }.Select(x => question.propositions[x].photoUrl)));
        // Serializing writes index and promptId first, then propositions back as an array.
        Assert.StartsWith("{\"index\":0,\"promptId\":null,\"propositions\":[{\"photoUrl\":\"a\"", JsonConvert.SerializeObject(question));
        // The object form keyed by "2" lands under key 2.
        Assert.Equal("a", JsonConvert.DeserializeObject<Question>("{\"propositions\":{\"2\":{\"photoUrl\":\"a\"}}}").propositions[2].photoUrl);
    }

    [Fact]
    public void AQuestionIsListedOnceForAPlayerWhoOwnsBothItsPropositions()
    {
        Player alice = new Player("Alice");
        Room room = new Room("0001");
        // Question 0 has both propositions owned by the same player and question 1 has none, so
        // only question 0 is listed, and only once.
        room.questions[0] = new Question { propositions = new Dictionary<int, Proposition> { [0] = new Proposition { owner = alice }, [1] = new Proposition { owner = alice } } };
        room.questions[1] = new Question();
        Assert.Single(room.GetQuestionsByPlayer(alice));
    }

    [Fact]
    public void EveryPlayerAnswersTwoQuestionsTheLastPairedWithTheFirst()
    {
        Session session = Play.Open();
        string code = session.Start("Alice", "Bob", "Carol");
        // questions is null until the room's questions are written, hence the null-conditional.
        session.Until(() => Play.Room(code).questions?.Count == 3);
        Room room = Play.Room(code);
        Assert.All(room.players.Values, x => Assert.Equal(2, room.questions.Values.Count(q => q.propositions.Values.Any(p => p.owner.id == x.id))));
        // Question i's second owner is question i+1's first owner, modulo 3. For i = 2 this wraps
        // to question 0, pairing the last question with the first.
        Assert.All(room.questions.Keys, i => Assert.Equal(room.questions[i].propositions[1].owner.id, room.questions[(i + 1) % 3].propositions[0].owner.id));
    }

    [Fact]
    public void OnlyTheFirstOfTwoOrMorePlayersGetsStart()
    {
        Session session = Play.Open();
        string code = session.Host();
        session.Join("Alice", code);
        // Waiting for the TV to show the first player settles phone 1 before checking that it has
        // no Start.
        session.Until(() => session.Text("tv", "Player1") == "Alice");
        Assert.DoesNotContain("Start", session.Do("show 1"));
        session.Join("Bob", code);
        // Show output marks buttons with "[button]", so Start appears on phone 1 only once a
        // second player is in.
        session.Until(() => session.Do("show 1").Contains("Start [button]"));
        Assert.DoesNotContain("Start", session.Do("show 2"));
    }

    [Fact]
    public void VoteBlocksShowNothingForTooManyVotersAndSkipANullOne()
    {
        // Builds two hidden blocks, each with a TextMeshProUGUI child, and registers them in
        // playersPrefab.
        ShowPlayerVote votes = new GameObject("votes").AddComponent<ShowPlayerVote>();
        for (int i = 0; i < 2; i++)
        {
            GameObject block = new GameObject($"block{i}");
            GameObject name = new GameObject("name");
            name.AddComponent<TextMeshProUGUI>();
            name.transform.SetParent(block.transform);
            block.SetActive(false);
            votes.playersPrefab.Add(block);
        }
        // Three voters for two blocks: no block is shown.
        votes.ShowBlockWithPlayerName(new List<Player> { new Player("Alice"), new Player("Bob"), new Player("Carol") });
        Assert.DoesNotContain(votes.playersPrefab, x => x.activeSelf);
        // Blocks match voters by index. The null voter at index 0 leaves block 0 hidden, and block
        // 1 gets Bob.
        votes.ShowBlockWithPlayerName(new List<Player> { null, new Player("Bob") });
        Assert.False(votes.playersPrefab[0].activeSelf);
        Assert.Equal("Bob", votes.playersPrefab[1].GetComponentInChildren<TextMeshProUGUI>().text);
    }

    [Fact]
    public void AnUnknownPromptIdGivesNull()
    {
        PromptList list = new PromptList();
        list.prompts.Add(new Prompt { id = "p1", en = "A cat" });
        Assert.Equal("A cat", list.GetPromptById("p1").en);
        // An unknown id gives null rather than throwing.
        Assert.Null(list.GetPromptById("p2"));
    }
}
