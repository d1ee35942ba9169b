/*
 * Runs one client's side of a room kept in the Firebase Realtime Database. After onFirebaseReady
 * enables the join button, joining checks that rooms/<code> exists, subscribes to its changes and
 * writes the player under its players node. Each change replaces myRoom with the whole
 * deserialized room, and OnRoomUpdate opens the page for its currentState, while Update counts
 * down to endOfViewDate. The first player to join starts the game by writing currentState, and the
 * end-screen buttons rewrite the room to replay or reset.
 */
using Firebase;
using Firebase.Auth;
using Firebase.Database;
using Firebase.Extensions;
using Firebase.Firestore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Drives the pages from the synced room state. States: 0 reset, 1 waiting, 2 explanation, 3 taking
/// pictures, 4 waiting for others, 5 voting, 6 end screen.
/// </summary>
public class GameManager : MonoBehaviour
{
    public Player currentPlayer;
    [Header("Other component")]
    public float explanationTime = 4f;

    float currentExplanationTime;

    List<Player> players = new List<Player>();
    /// <summary>
    /// Deadline of the running countdown on the local clock; MinValue means no countdown is
    /// running.
    /// </summary>
    DateTime endOfViewDate = DateTime.MinValue;

    [Header("Home Connection Component")]
    public TMP_InputField roomCodeField;
    public TextMeshProUGUI roomError;
    public TMP_InputField playerNameField;
    public TextMeshProUGUI nameError;
    public Button submitNewPlayer;

    [Header("WaitingRoom Component")]
    public TextMeshProUGUI listPlayersUI;
    public GameObject submitStartGame;

    [Header("Explanation Component")]
    public TextMeshProUGUI counterExplanation;

    [Header("MakeProposition Component")]
    public TextMeshProUGUI counterMakeProposition;

    [Header("Pages")]
    public GameObject HomeConnection;
    public GameObject WaitingRoom;
    public GameObject BeforeStart;
    public GameObject TakePicture;
    public GameObject VotePicture;
    public GameObject WaitingOtherPlayers;
    public GameObject EndGame;

    DatabaseReference realtimeDB;

    /// <summary>
    /// Replaced by every room update; Update reads its state each frame.
    /// </summary>
    public Room myRoom;

    /// <summary>
    /// Set to rooms/&lt;code&gt; once a room is found, and null until then, which OnApplicationQuit
    /// checks.
    /// </summary>
    DatabaseReference myOnlineRoom;

    private void Awake()
    {
        // Initialize needs the database, which is usable only after sign-in raises this event.
        FirebaseInitializer.Instance.onFirebaseReady += Initialize;
    }

    // Start is called before the first frame update
    void Start()
    {
        currentExplanationTime = explanationTime;

        HomeConnection.SetActive(true);
        WaitingRoom.SetActive(false);
        BeforeStart.SetActive(false);
        TakePicture.SetActive(false);
        VotePicture.SetActive(false);
        WaitingOtherPlayers.SetActive(false);
        EndGame.SetActive(false);

        // Pre-fills the name saved on the last join attempt.
        if (PlayerPrefs.HasKey("lastplayername"))
        {
            playerNameField.text = PlayerPrefs.GetString("lastplayername");
        }

        // Kept off until Initialize, so no join is tried before the database is ready.
        submitNewPlayer.interactable = false;
    }

    private void OnApplicationQuit()
    {
        if (myOnlineRoom == null)
        {
            return;
        }
        // Removes only this player's entry; the listener is dropped after the removal finishes.
        myOnlineRoom.Child("players").Child(currentPlayer.id).RemoveValueAsync().ContinueWithOnMainThread(task =>
        {
            Debug.Log("delete player " + currentPlayer.name);
            if (myOnlineRoom != null)
            {
                myOnlineRoom.ValueChanged -= OnRoomUpdate;
            }
        });
    }

    // Update is called once per frame
    void Update()
    {
        // Each timed state shows the seconds left to endOfViewDate on its page.
        if (myRoom.currentState == (int)GameState.Explanation)
        {
            if (endOfViewDate != DateTime.MinValue)
            {
                TimeSpan timeRemaining = endOfViewDate - DateTime.Now;
                // Whole seconds, truncated: 3.7 s left shows "3", and a last frame up to a second
                // past the deadline shows "0".
                counterExplanation.text = ((int)timeRemaining.TotalSeconds).ToString("D1");
                if (timeRemaining.TotalMilliseconds <= 0)
                {
                    Debug.Log("It's time to make proposition !");
                    // Clearing the deadline stops the text changing and leaves the last value
                    // shown.
                    endOfViewDate = DateTime.MinValue;
                }
            }
        }

        if (myRoom.currentState == (int)GameState.MakeProposition)
        {
            if (endOfViewDate != DateTime.MinValue)
            {
                TimeSpan timeRemaining = endOfViewDate - DateTime.Now;
                counterMakeProposition.text = ((int)timeRemaining.TotalSeconds).ToString("D1");
                if (timeRemaining.TotalMilliseconds <= 0)
                {
                    Debug.Log("It's time to finish proposition !");
                    endOfViewDate = DateTime.MinValue;
                }
            }
        }

        if (myRoom.currentState == (int)GameState.MakeVote)
        {
            if (endOfViewDate != DateTime.MinValue)
            {
                TimeSpan timeRemaining = endOfViewDate - DateTime.Now;
                // Shares counterMakeProposition with the proposition phase.
                counterMakeProposition.text = ((int)timeRemaining.TotalSeconds).ToString("D1");
                if (timeRemaining.TotalMilliseconds <= 0)
                {
                    Debug.Log("It's time to finish proposition !");
                    endOfViewDate = DateTime.MinValue;
                }
            }
        }
    }

    void Initialize()
    {
        // Unsubscribing makes this run only once, even if the event is raised again.
        FirebaseInitializer.Instance.onFirebaseReady -= Initialize;
        realtimeDB = FirebaseDatabase.DefaultInstance.RootReference;
        Debug.Log("Realtime DB initialized");

        submitNewPlayer.interactable = true;
    }

    public void PlayerValidateNameAndServerRoom(string _name, string _code)
    {
        nameError.gameObject.SetActive(false);
        roomError.gameObject.SetActive(false);
        // Checked on the raw text; a name made only of symbols passes here but is emptied by
        // Player's sanitizing.
        if (string.IsNullOrEmpty(_name))
        {
            Debug.LogError("Player name is empty", this);
            nameError.text = "You have to put a valid name";
            nameError.gameObject.SetActive(true);
            return;
        }
        if (string.IsNullOrEmpty(_code))
        {
            Debug.LogError("Room code is empty", this);
            roomError.text = "You have to put a room code";
            roomError.gameObject.SetActive(true);
            return;
        }

        // Each attempt makes a new Player with a new id; the raw typed name, not the sanitized
        // one, is what gets saved for next time.
        currentPlayer = new Player(_name);
        PlayerPrefs.SetString("lastplayername", _name);

        // The room must already exist in the database.
        CheckIfRoomExists(_code, room =>
        {
            if (room == null)
            {
                Debug.LogError("The room doesn't exists");
                roomError.text = "Error: the room doesn't exists";
                roomError.gameObject.SetActive(true);
            }
            else
            {
                // Listens before writing our own entry, so the update that contains us is
                // received.
                // A room followed before stops being followed.
                if (myOnlineRoom != null)
                {
                    myOnlineRoom.ValueChanged -= OnRoomUpdate;
                }
                myOnlineRoom = realtimeDB.Child("rooms").Child(_code);
                myOnlineRoom.ValueChanged += OnRoomUpdate;
                // Pages switch only once the player's entry has been written.
                JoinRoom(() =>
                {
                    myRoom.currentState = (int)GameState.WaitingOtherPlayersToConnect;
                    players.Add(currentPlayer);
                    WaitingRoom.SetActive(true);
                    HomeConnection.SetActive(false);
                });
            }
        });
    }

    void CheckIfRoomExists(string _roomCode, System.Action<Room> callback_Room)
    {
        realtimeDB.Child("rooms").Child(_roomCode).GetValueAsync().ContinueWithOnMainThread(task =>
        {
            // On failure the callback is never called, so the join screen shows no message.
            if (task.IsFaulted)
            {
                Debug.LogException(task.Exception);
            }
            else if (task.IsCompleted)
            {
                DataSnapshot snapshot = task.Result;
                // An absent room still gives a snapshot, with no value.
                if (snapshot == null || snapshot.Value == null)
                {
                    callback_Room?.Invoke(null);
                    return;
                }
                // JsonUtility skips the Dictionary fields, but the caller only tests the result
                // for null.
                callback_Room?.Invoke(JsonUtility.FromJson<Room>(snapshot.GetRawJsonValue()));
            }
        });
    }

    void JoinRoom(System.Action callback_OnRoomJoined)
    {
        // Writes the public fields name, id and creationDate.
        string data = JsonUtility.ToJson(currentPlayer);
        Debug.Log(data);
        // The catch only covers errors thrown when starting the write; a failed write is reported
        // through IsFaulted, and then the callback is skipped.
        try
        {
            myOnlineRoom.Child("players").Child(currentPlayer.id).SetRawJsonValueAsync(data).ContinueWithOnMainThread(task => {
                if (task.IsFaulted)
                {
                    Debug.LogException(task.Exception);
                    return;
                }
                Debug.Log(currentPlayer.name + " has been added to the room", this);
                callback_OnRoomJoined?.Invoke();
            });
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    /// <summary>
    /// Called by the start button, which only the first player to join sees.
    /// </summary>
    public void StartGame()
    {
        myRoom.SetCurrentState((int)GameState.WaitingOtherPlayersToConnect);
        Debug.Log(JsonUtility.ToJson(myRoom));
        try
        {
            // The new state reaches every client, this one included, through OnRoomUpdate, which
            // opens the explanation page and starts its countdown; this callback opens the same
            // page again.
            SendCurrentState(GameState.Explanation, ()=>
            {
                Debug.Log("start the game", this);
                myRoom.currentState = (int)GameState.Explanation;
                WaitingRoom.SetActive(false);
                BeforeStart.SetActive(true);
            });

        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    public void MakeAProposition(Prompt _prompt)
    {

    }

    public void SubmitProposition()
    {
        Proposition prop = new Proposition();
    }

    public void StartToVote()
    {

    }

    public void Vote()
    {

    }

    public void DisplayEndScreen()
    {
        // Reached from the Score state; only the voting page is hidden, so the end screen follows
        // the voting phase.
        VotePicture.SetActive(false);
        EndGame.SetActive(true);
    }

    void OnRoomUpdate(object sender, ValueChangedEventArgs e)
    {
        Debug.Log("begin OnRoomUpdate");
        try
        {
            if (e != null)
            {
                if (e.Snapshot?.GetRawJsonValue() != null)
                {
                    // JsonConvert is used because JsonUtility cannot read the Dictionary fields or
                    // their converters; a failed parse or an empty snapshot keeps the previous
                    // myRoom.
                    myRoom = JsonConvert.DeserializeObject<Room>(e.Snapshot.GetRawJsonValue());
                }
            }
        }
        catch (Exception ex)
        {

            Debug.LogException(ex);
        }
        if (myRoom == null)
        {
            Debug.Log("myroom is null");
            return;
        }
        switch (myRoom.currentState)
        {
            case 0:
                if (EndGame.activeInHierarchy)
                {
                    // Back on the join screen the phone stops following the room until it joins
                    // again.
                    myOnlineRoom.ValueChanged -= OnRoomUpdate;
                    EndGame.SetActive(false);
                    HomeConnection.SetActive(true);
                }
                return;
            // The start button and player list are refreshed on every update while waiting, so
            // joins and departures show at once.
            case (int)GameState.WaitingOtherPlayersToConnect:
                CheckIfIAmTheFirst(myRoom.GetPlayerList());
                UpdateDisplayedListUser(myRoom.GetPlayerList());
                return;
            case (int)GameState.Explanation:
                if (EndGame.activeInHierarchy)
                {
                    EndGame.SetActive(false);
                }
                // Every client starts its own countdown when its explanation page opens, so later
                // updates in this state do not restart it.
                if (!BeforeStart.activeInHierarchy)
                {
                    endOfViewDate = DateTime.Now.AddSeconds(explanationTime);
                }
                WaitingRoom.SetActive(false);
                BeforeStart.SetActive(true);
                return;
            case (int)GameState.MakeProposition:
                // Only a client on the explanation page moves on, and it gives itself 60 seconds
                // on the picture page.
                if (BeforeStart.activeInHierarchy)
                {
                    BeforeStart.SetActive(false);
                    TakePicture.SetActive(true);
                    endOfViewDate = DateTime.Now.AddSeconds(60);
                }
                return;
            // The waiting page is reached only from the picture page.
            case 4:
                if (TakePicture.activeInHierarchy)
                {
                    TakePicture.SetActive(false);
                    WaitingOtherPlayers.SetActive(true);
                }
                return;
            case (int)GameState.MakeVote:
                // Voting opens from either the picture page or the waiting page, whichever this
                // client is on.
                if (TakePicture.activeInHierarchy)
                {
                    TakePicture.SetActive(false);
                    VotePicture.SetActive(true);
                }
                if (WaitingOtherPlayers.activeInHierarchy)
                {
                    WaitingOtherPlayers.SetActive(false);
                    VotePicture.SetActive(true);
                }
                return;
            case (int)GameState.Score:
                DisplayEndScreen();
                return;
            default:
                return;
        }

    }

    void UpdateDisplayedListUser(List<Player> players)
    {
        // Each name is prefixed by a newline, so two players A and B give a blank first line and
        // then one name per line; the order follows the dictionary, not join order.
        listPlayersUI.text = string.Empty;

        for (int i = 0; i < players.Count; i++)
        {
            listPlayersUI.text += "\n" + players[i].name;
        }
    }

    void CheckIfIAmTheFirst(List<Player> players)
    {
        var firstInListIsOurPlayer = false;
        // A player alone in the room never gets the start button, and it is hidden again when the
        // player is no longer the first of two or more.
        if (players.Count > 1)
        {
            // Example: creation dates 45000.5 and 45000.6 put the first player first, so only that
            // player's phone shows the button.
            var list = players.OrderBy(x => x.creationDate).ToList();
            if (list[0].id == currentPlayer.id)
            {
                firstInListIsOurPlayer = true;
            }
        }

        submitStartGame.SetActive(firstInListIsOurPlayer);
    }

    public void SendCurrentState(GameState state, System.Action callback_OnCurrentStateSent)
    {
        // Writes only the currentState child, so the rest of the room is untouched; the callback
        // runs only on success.
        myOnlineRoom.Child("currentState").SetValueAsync((int)state).ContinueWithOnMainThread(task =>
        {
            if (task.IsFaulted)
            {
                Debug.LogException(task.Exception);
                return;
            }

            callback_OnCurrentStateSent?.Invoke();
        });
    }

    public void OnClickSubmitSignIn()
    {
        string _name = playerNameField.text;
        string _code = roomCodeField.text;
        PlayerValidateNameAndServerRoom(_name, _code);
    }
    public void onClickSamePlayers()
    {
        // Going straight to the explanation state hides every client's end screen and restarts its
        // countdown through OnRoomUpdate.
        myRoom.currentState = (int)GameState.Explanation;
        myRoom.questions = null;
        myRoom.currentQuestionId = 0;
        // JsonConvert writes the Dictionary fields, so the players stay and only the questions go.
        var jsonRoom = JsonConvert.SerializeObject(myRoom);
        myOnlineRoom.SetRawJsonValueAsync(jsonRoom).ContinueWithOnMainThread(task => {
            if (task.IsFaulted)
            {
                Debug.LogException(task.Exception);
            }
        });
    }

    public void onClickNewPlayers()
    {
        // State 0 sends clients on the end screen back to the join page.
        myRoom.currentState = 0;
        myRoom.currentQuestionId = 0;
        myRoom.questions = null;
        myRoom.players = null;
        // JsonUtility leaves out the Dictionary fields, and the whole room node is replaced, so
        // players and questions are removed while code, creationDate and the counters stay.
        var jsonRoom = JsonUtility.ToJson(myRoom);
        myOnlineRoom.SetRawJsonValueAsync(jsonRoom).ContinueWithOnMainThread(task => {
            if (task.IsFaulted)
            {
                Debug.LogException(task.Exception);
            }
        });
    }

    public void OnClickProposition(int propositionNumber)
    {
        // The voter list is extended where it is stored, so two players voting at once both count;
        // a proposition with no votes starts the list.
        myOnlineRoom.Child("questions").Child(myRoom.currentQuestionId.ToString()).Child("propositions").Child(propositionNumber.ToString()).Child("voters").RunTransaction(data =>
        {
            // Example: a voter list holding one id gains this player's id as its second entry; the
            // handler reads data.Value afresh each time it runs, so another voter's concurrent
            // write is kept.
            List<object> vote = data.Value as List<object> ?? new List<object>();
            vote.Add(currentPlayer.id);
            data.Value = vote;
            return TransactionResult.Success(data);
        });
    }
}
