/*
 * Defines the game records exchanged with the databases as JSON: players, prompts, propositions
 * with their voters, questions and rooms. Room groups the players by id and the questions by
 * number, and offers queries that find a player's questions or propositions by comparing owner
 * ids. Numbered collections pass through ArrayToDictionaryConverter, so they read the same whether
 * the database sends an array or an object.
 */
using UnityEngine;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using Firebase.Firestore;
using System.Text.RegularExpressions;

[Serializable]
[JsonObject]
public class Player
{
    public string name;
    public string id;
    public double creationDate;

    [JsonConstructor]
    public Player(string _name, string _id, double _creationDate)
    {
        name = _name;
        id = _id;
        creationDate = _creationDate;
    }

    public Player(string _name)
    {
        id = Guid.NewGuid().ToString();
        // OLE Automation date in UTC, the same on every device: whole days, plus the time of day as
        // a fraction.
        creationDate = DateTime.UtcNow.ToOADate();
        SetName(_name);
    }

    public void SetName(string _name)
    {
        name = SanitizeString(_name);
    }

    /// <summary>
    /// Example: "Neo-X 42!" gives "NeoX42"; accented letters and spaces go too, and a name made
    /// only of symbols ends up empty.
    /// </summary>
    string SanitizeString(string input)
    {
        // Supprimer tous les caractères non alphanumériques
        string sanitized = Regex.Replace(input, "[^a-zA-Z0-9]", "");

        // Limiter la chaîne à 16 caractères
        if (sanitized.Length > 16)
        {
            sanitized = sanitized.Substring(0, 16);
        }

        return sanitized;
    }
}

[Serializable]
[FirestoreData]
[JsonObject]
public class Prompt
{
    /// <summary>
    /// Firestore fills this with the document's id rather than a stored field; the backing fields
    /// are marked so that Unity also serializes these properties.
    /// </summary>
    [FirestoreDocumentId][field: SerializeField] public string id { get; set; }

    [FirestoreProperty][field: SerializeField] public string fr { get; set; }

    [FirestoreProperty][field: SerializeField] public string en { get; set; }
}

[Serializable]
[JsonObject]
public class Proposition
{
    public string photoUrl;
    public Player owner;
    /// <summary>
    /// Ids of the players who voted; OnClickProposition appends to this list in the database.
    /// </summary>
    public string[] voters;
    public double creationDate;
}

[Serializable]
[JsonObject]
public class Question
{
    public int index;
    public string promptId;

    [JsonConverter(typeof(ArrayToDictionaryConverter<Proposition>))]
    public Dictionary<int, Proposition> propositions;
    public double creationDate;
}

[Serializable]
[JsonObject]
public class Room
{
    public string code;
    [JsonConverter(typeof(ArrayToDictionaryConverter<Question>))]
    public Dictionary<int, Question> questions;
    /// <summary>
    /// Keyed by player id, matching the players/&lt;id&gt; children written on joining.
    /// </summary>
    public Dictionary<string, Player> players;
    public int currentQuestionId;
    public double creationDate;
    /// <summary>
    /// Holds a GameState value as an int, the number that GameManager switches pages on.
    /// </summary>
    public int currentState;

    public Room(string _code)
    {
        code = _code;
        creationDate = DateTime.UtcNow.ToOADate();
        players = new Dictionary<string, Player>();
        questions = new Dictionary<int, Question>();
        currentQuestionId = 0;
        currentState = (int)GameState.WaitingOtherPlayersToConnect;
    }

    public Player GetPlayerById(string id)
    {
        // Throws KeyNotFoundException for an id that is not in the room.
        return players[id];
    }

    public List<Player> GetPlayerList()
    {
        return new List<Player>(players.Values);
    }

    public List<Player> GetOrderedPlayerList()
    {
        // Earliest creationDate comes first, which matches join order as long as the device clocks
        // agree.
        return players.Values.OrderBy(x => x.creationDate).ToList();
    }

    public List<Question> GetQuestionsByPlayer(Player player)
    {
        List<Question> questionsByPlayer = new List<Question>();

        foreach (Question q in questions.Values)
        {
            // A question with no propositions yet counts as empty rather than failing.
            List<Proposition> propsQuestion = q.propositions?.Values.ToList() ?? new List<Proposition>();
            foreach (Proposition p in propsQuestion)
            {
                if (p.owner.id == player.id)
                {
                    questionsByPlayer.Add(q);
                    // Stops at the player's first proposition, so each question is listed once.
                    break;
                }
            }
        }
        return questionsByPlayer;
    }

    public void SetCurrentState(int _state)
    {
        currentState = _state;
    }

    public List<Proposition> GetPropositionsByPlayer(Player player)
    {
        List<Proposition> propsQuestion = new List<Proposition>();
        // Returns at most one proposition per question, the player's first one there; the values
        // are copied into a list before the walk.
        foreach (Question q in new List<Question>(questions.Values))
        {
            foreach (Proposition p in q.propositions?.Values.ToList() ?? new List<Proposition>())
            {
                if (p.owner.id == player.id)
                {
                    propsQuestion.Add(p);
                    break;
                }
            }
        }

        return propsQuestion;
    }
}

/// <summary>
/// Maps a JSON array to a Dictionary keyed by position. Writing goes back to an array in
/// enumeration order and drops the keys, so gaps or non-zero-based keys are not kept. An object
/// is read under its numbered keys.
/// </summary>
public class ArrayToDictionaryConverter<T> : JsonConverter<Dictionary<int, T>>
{
    public override Dictionary<int, T> ReadJson(JsonReader reader, Type objectType, Dictionary<int, T> existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.StartArray)
        {
            // Example: [a, b, c] becomes {0: a, 1: b, 2: c}; items are read with the same
            // serializer, so its settings and converters apply.
            JArray jsonArray = JArray.Load(reader);
            Dictionary<int, T> dict = new Dictionary<int, T>();

            for (int i = 0; i < jsonArray.Count; i++)
            {
                T item = jsonArray[i].ToObject<T>(serializer);
                dict.Add(i, item);
            }

            return dict;
        }

        // The database sends sparse numbered children as an object; any other token, including
        // null, gives null.
        if (reader.TokenType == JsonToken.StartObject)
        {
            return serializer.Deserialize<Dictionary<int, T>>(reader);
        }

        return null;
    }

    public override void WriteJson(JsonWriter writer, Dictionary<int, T> value, JsonSerializer serializer)
    {
        if (value != null)
        {
            JArray jsonArray = new JArray();

            foreach (var kvp in value)
            {
                JToken jsonItem = JToken.FromObject(kvp.Value, serializer);
                jsonArray.Add(jsonItem);
            }

            jsonArray.WriteTo(writer);
        }
    }
}
