/*
 * Runs the host side of a room-based party game over the Firebase Realtime Database. Once Firebase
 * is ready it prunes old rooms, picks an unused four-digit code, writes a new room and listens to
 * that room's node. The host moves the game on only by writing currentState, and the server echo
 * comes back through OnRoomUpdate, which either starts the new phase or refreshes the current
 * page. Update drives the explanation and proposition timers, questions are generated when the
 * explanation starts, and voting is handed to VotingPage, whose end callback moves the room to
 * Score. On quit the room node and its storage folder are deleted.
 */
using TMPro;
using UnityEngine;
using Firebase.Database;
using Firebase.Extensions;
using Newtonsoft.Json;
using System;
using Random = UnityEngine.Random;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Firebase.Storage;
using Firebase;
using System.Threading.Tasks.Sources;
using System.Threading.Tasks;

public class RoomManager : MonoBehaviour
{
    [Header("Waiting For Players Page")]
    public GameObject waitingForPlayersPage;
    public List<TextMeshProUGUI> waitingForPlayersLabels = new List<TextMeshProUGUI>();
    public TextMeshProUGUI roomCodeLabel;
    public AudioClip playerJoinSFX;

    [Header("Explanation Page")]
    public GameObject explanationPage;
    public TextMeshProUGUI explanationCounter; //for testing purpose
    public float explanationTime; //in seconds
    /// <summary>
    /// MinValue means no explanation countdown is running; Update checks this before counting down.
    /// </summary>
    private DateTime endOfExplanationDate = DateTime.MinValue;
    public AudioClip counterSFX;

    [Header("Waiting For Proposition Page")]
    public GameObject waitingForPropositionsPage;
    public float propositionTime = 60; //in seconds
    public List<TextMeshProUGUI> waitingForPropositionsLabels = new List<TextMeshProUGUI>();
    /// <summary>
    /// Maps each player id to a label of waitingForPropositionsLabels given in creation order;
    /// HostHasStartedGame rebuilds it and Update reads it to turn labels green.
    /// </summary>
    private Dictionary<string, TextMeshProUGUI> propositionLabelsByID = new Dictionary<string, TextMeshProUGUI>();
    public TextMeshProUGUI propositionCounter; //for testing
    private DateTime endOfPropositionDate = DateTime.MinValue;
    /// <summary>
    /// CheckPlayersPropositions recomputes this on each room update during MakeProposition; true
    /// ends the proposition phase before its timer runs out.
    /// </summary>
    private bool allPlayersHasProposedTwoPictures = false; //check every player

    //a list that associates players (id) and their choosen questions
    //contains all the questions each player must answer (will be used to show voting propositions)
    private Dictionary<string, Proposition[]> propositionsPerPlayers = new Dictionary<string, Proposition[]>();

    [Header("Waiting For Proposition Page")]
    public VotingPage votingPage;

    [Header("Other")]
    public PromptList promptList;
    /// <summary>
    /// Local copy of the server room, replaced whole on each update; null until OnCheckedUsedCodes
    /// builds the first room.
    /// </summary>
    private Room myRoom = null;

    DatabaseReference realtimeDB = null;


    private void Awake()
    {
        // Initialize runs only after Firebase signals readiness, so no database call is made
        // before realtimeDB is set.
        FirebaseInitializer.Instance.onFirebaseReady += Initialize;
    }

    private void Start()
    {
        explanationPage.SetActive(false);
        waitingForPropositionsPage.SetActive(false);
        waitingForPlayersPage.SetActive(true);
        ResetAllPlayerLabels();
    }

    private void Update()
    {
        if (myRoom == null)
            return;

        // Until the server echoes the new state, the counter keeps updating and, once time is up,
        // MakeProposition is written again each frame; the phase change itself happens in
        // OnRoomUpdate.
        if (myRoom.currentState == (int)GameState.Explanation && endOfExplanationDate != DateTime.MinValue)
        {
            TimeSpan remainingTime = endOfExplanationDate - DateTime.Now;
            // The cast truncates toward zero, so 4.7 s left shows "4" and -0.3 s shows "0".
            explanationCounter.text = ((int)remainingTime.TotalSeconds).ToString("D1");

            if (remainingTime.TotalMilliseconds <= 0)
                SendRoomState(GameState.MakeProposition);
        }

        if (myRoom.currentState == (int)GameState.MakeProposition && endOfPropositionDate != DateTime.MinValue)
        {
            TimeSpan remainingTime = endOfPropositionDate - DateTime.Now;
            propositionCounter.text = ((int)remainingTime.TotalSeconds).ToString("D1");

            // Only active labels are checked, that is, those assigned to a connected player.
            foreach (KeyValuePair<string, TextMeshProUGUI> kvp in propositionLabelsByID)
            {
                if (kvp.Value.gameObject.activeSelf)
                {
                    // A player counts as done when they own at least two propositions and each one
                    // has a non-empty photoUrl; a done label turns green and nothing here turns it
                    // back.
                    bool hasProposed = true;

                    // propositionsPerPlayers is refreshed from each room update, and holds every
                    // player of propositionLabelsByID.
                    if (propositionsPerPlayers[kvp.Key].Length < 2)
                        hasProposed = false;
                    else
                    {
                        foreach (Proposition proposition in propositionsPerPlayers[kvp.Key])
                        {
                            if (string.IsNullOrEmpty(proposition.photoUrl))
                                hasProposed = false;
                        }
                    }

                    if (hasProposed)
                    {
                        Debug.Log($"player {kvp.Key} has made 2 propositions", this);
                        kvp.Value.color = Color.green;
                    }
                }
            }


            // Ends the phase when every proposition has a photo or the timer runs out; like the
            // explanation timer, the state is rewritten each frame until the echo arrives.
            if (allPlayersHasProposedTwoPictures || remainingTime.TotalMilliseconds <= 0)
                SendRoomState(GameState.MakeVote);
        }
    }

    //This is called by the host only
    private void OnApplicationQuit()
    {
        // Before the room is created there is nothing to delete.
        if (myRoom == null)
        {
            return;
        }
        Debug.Log($"delete realtimeDB room {myRoom.code}");

        // The removal completes asynchronously, and its callback is what clears myRoom.
        realtimeDB.Child("rooms").Child(myRoom.code).RemoveValueAsync().ContinueWithOnMainThread(task =>
        {
            Debug.Log($"room {myRoom.code} has been deleted");
            myRoom = null;
        });

        Debug.Log($"delete files of room {myRoom.code}");
        // DeleteRoomFiles copies myRoom.code before its first await, so it reads the code while
        // myRoom is still set.
        DeleteRoomFiles();
    }

    private void Initialize()
    {
        // Unsubscribing makes this handler run only once, even if readiness is signalled again.
        FirebaseInitializer.Instance.onFirebaseReady -= Initialize;

        realtimeDB = FirebaseDatabase.DefaultInstance.RootReference;
        Debug.Log("Realtime DB initialized");

        // Both calls query the rooms node independently, so the used-code list may still include
        // rooms that are being deleted.
        CleanOldRooms();
        CreateNewRoom();
    }


    //returns a list of int codes already used
    private void WhichCodesAreAlreadyUsed(Action<List<int>> callback_OnCodesChecked)
    {
        QueryRoomsInDatabase((onlineRooms) =>
        {
            // Room codes are stored as zero-padded strings, so "0042" parses to 42 and matches the
            // ints drawn by GenerateRandomAvailableCode; a non-numeric code makes int.Parse throw.
            List<int> activeCodes = onlineRooms.Select(room => int.Parse(room.code)).ToList();
            Debug.Log($"Codes {String.Join(", ", activeCodes)} are already used by other parties", this);
            callback_OnCodesChecked?.Invoke(activeCodes);
        });
    }


    /// <summary>
    /// Can also be called from the component's context menu in the Unity editor; each call replaces
    /// myRoom with a fresh room.
    /// </summary>
    [ContextMenu("Create New Room")]
    public void CreateNewRoom()
    {
        WhichCodesAreAlreadyUsed(OnCheckedUsedCodes);
    }


    private void OnCheckedUsedCodes(List<int> codes)
    {
        // A draw of 42 becomes the code "0042".
        Room newRoom = new Room(GenerateRandomAvailableCode(codes).ToString("D4"));
        // myRoom is set before the write finishes, so OnRoomUpdate, which is subscribed in the
        // callback, always has a previous state to compare against.
        myRoom = newRoom;

        try
        {
            string serializedRoom = JsonConvert.SerializeObject(newRoom);

            realtimeDB.Child("rooms").Child(newRoom.code).SetRawJsonValueAsync(serializedRoom).ContinueWithOnMainThread(task =>
            {
                // The listener is attached only once the write task completes, whatever its
                // outcome.
                realtimeDB.Child("rooms").Child(newRoom.code).ValueChanged += OnRoomUpdate;
                roomCodeLabel.text = myRoom.code;
                Debug.Log($"room {myRoom.code} has been created on the server");
            });

        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }


    private int GenerateRandomAvailableCode(List<int> _impossibleCodes)
    {
        // The int overload of Range excludes the upper bound, so codes run from 0 to 999; draws
        // repeat until one is not in the used list.
        int codeChoosen = Random.Range(0, 1000);

        while (_impossibleCodes.Contains(codeChoosen))
        {
            Debug.Log($"{codeChoosen} is already taken, choosing another room code", this);
            codeChoosen = Random.Range(0, 1000);
        }

        return codeChoosen;
    }


    public void HostHasStartedGame()
    {
        waitingForPropositionsPage.SetActive(true);
        waitingForPlayersPage.SetActive(false);
        // Starts the proposition countdown that Update reads.
        endOfPropositionDate = DateTime.Now.AddSeconds(propositionTime);

        propositionLabelsByID.Clear();

        for (int i = 0; i < waitingForPropositionsLabels.Count; i++)
        {
            TextMeshProUGUI label = waitingForPropositionsLabels[i];
            // A label stays visible only if it has a player: with 3 players and 6 labels, labels 0
            // to 2 show and 3 to 5 hide.
            label.gameObject.SetActive(i < myRoom.players.Count);
            Debug.Log($"toggling {label.gameObject.name} accordingly to its player connection");
        }

        //we order player by creation date to keep the same order of creation
        List<Player> playerOrdered = myRoom.GetPlayerList().OrderBy(x => x.creationDate).ToList();

        for (int i = 0; i < playerOrdered.Count; i++)
        {
            // Needs at least as many labels as players, and unique player ids, because Add throws
            // on a duplicate key.
            propositionLabelsByID.Add(playerOrdered[i].id, waitingForPropositionsLabels[i]);
            waitingForPropositionsLabels[i].text = playerOrdered[i].name;
            Debug.Log($"{waitingForPropositionsLabels[i].name} label should be {playerOrdered[i].name}");
        }

        // Each round starts from its own room.
        propositionsPerPlayers.Clear();
        // Reset so that a true value from a previous round cannot end this phase at once.
        allPlayersHasProposedTwoPictures = false;
        foreach (Player player in myRoom.GetOrderedPlayerList())
        {

            // Filled for the room's players so that Update can look up each labelled id.
            List<Proposition> playerPropositions = myRoom.GetPropositionsByPlayer(player);
            propositionsPerPlayers.Add(player.id, playerPropositions.ToArray());
            Debug.Log($"registering propositions for player {player.name}");
        }
    }


    public void GeneratePrompts()
    {
        // Ordering by a random key shuffles both the prompts and the players; one prompt is taken
        // per player.
        System.Random rnd = new System.Random();

        List<Prompt> randomQuestions = promptList.prompts.OrderBy(x => rnd.Next()).Take(myRoom.players.Count).ToList();
        List<Player> shuffledPlayers = myRoom.players.Values.ToList().OrderBy(x => rnd.Next()).ToList();
        Dictionary<int, Question> gameQuestions = new Dictionary<int, Question>();

        for (int i = 0; i < shuffledPlayers.Count(); i++)
        {
            Dictionary<int, Proposition> pairOfProposition = new Dictionary<int, Proposition>();

            for (int j = 0; j < 2; j++)
            {
                // Question i pairs player i with player i+1, and the last one wraps to player 0:
                // with players A, B and C the pairs are A–B, B–C and C–A, so each player owns
                // exactly two propositions.
                pairOfProposition.Add(j, new Proposition
                {
                    owner = (i + j) < shuffledPlayers.Count() ? shuffledPlayers[i + j] : shuffledPlayers[0],
                    creationDate = DateTime.Now.ToOADate()
                });
            }

            // Keys 0 to n−1 match each question's index, and VotingPage relies on this when it
            // subscribes to questions/i.
            gameQuestions.Add(i, new Question
            {
                index = i,
                promptId = randomQuestions[i].id,
                propositions = pairOfProposition,
                creationDate = DateTime.Now.ToOADate()
            });
        }

        string jsonQuestions = JsonConvert.SerializeObject(gameQuestions);
        // Overwrites the whole questions node; propositions start without a photoUrl until players
        // upload one.
        realtimeDB.Child("rooms").Child(myRoom.code).Child("questions").SetRawJsonValueAsync(jsonQuestions);
    }


    #region Room Management

    //triggered each time the room is updated on the server side
    //we bypass any error values first (like a removed database because server closed)
    //then we check if the room is empty (weird but apparently it's possible)
    //deserialize the JSON into a Room element
    //we update our local room with the data gathered
    private void OnRoomUpdate(object sender, ValueChangedEventArgs value)
    {
        if (value.DatabaseError != null)
        {
            Debug.LogError(value.DatabaseError.Message);
            return;
        }

        if (value.Snapshot.Value == null)
        {
            Debug.Log("Trying to update room, but it's empty. Maybe you are exiting the app, so it's ok", this);
            return;
        }

        string rawJSONRoom = value.Snapshot.GetRawJsonValue();
        Debug.Log("your room has been updated :\n" + rawJSONRoom);

        // The previous state is read before the room is replaced. If deserialization fails, myRoom
        // keeps its old value, the states match, and the update is handled as a refresh of the
        // current phase.
        int oldState = myRoom.currentState;

        try
        {
            myRoom = JsonConvert.DeserializeObject<Room>(rawJSONRoom);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }

        // The first update of each phase only starts the phase and does not take the refresh
        // branch below.
        if (oldState != myRoom.currentState)
        {
            OnNewGameStateStarted();
        }
        else
        {
            switch (myRoom.currentState)
            {
                case (int)GameState.WaitingOtherPlayersToConnect:
                    // Every room change while waiting redraws the player list.
                    UpdateConnectedPlayerList(myRoom.GetPlayerList());
                    break;

                case (int)GameState.Explanation:
                    break;

                case (int)GameState.MakeProposition:
                    // Each room update during propositions, such as a newly written photo URL,
                    // recomputes the completion flag.
                    CheckPlayersPropositions();
                    break;

                case (int)GameState.MakeVote:
                    //we use votingPage functions instead
                    break;

                case (int)GameState.Score:

                    break;

                default:
                    break;
            }
        }
    }
    #endregion


    private void OnNewGameStateStarted()
    {
        switch (myRoom.currentState)
        {
            case 0:
                // New players: back to the waiting page with the same code, open for joining.
                votingPage.gameObject.SetActive(false);
                // Calling Start directly hides the explanation and proposition pages, shows the
                // waiting page and resets the player labels.
                Start();
                // Writing the waiting state triggers another update, which reaches the next case.
                SendRoomState(GameState.WaitingOtherPlayersToConnect);
                break;

            case (int)GameState.WaitingOtherPlayersToConnect:
                Debug.Log("New State : WaitingForOtherPlayersToJoin");
                break;

            case (int)GameState.Explanation:
                Debug.Log($"New State : {GameState.Explanation}");
                waitingForPlayersPage.SetActive(false);
                votingPage.gameObject.SetActive(false);
                waitingForPropositionsPage.SetActive(false);
                explanationPage.SetActive(true);
                // Starts the countdown that Update watches to move on to MakeProposition.
                endOfExplanationDate = DateTime.Now.AddSeconds(explanationTime);
                AudioManager.Instance.PlaySFX(counterSFX);
                AudioManager.Instance.StopMusic();
                GeneratePrompts();//we generate prompts just before we display result (and before we update game state)
                break;

            case (int)GameState.MakeProposition:
                Debug.Log($"New State : {GameState.MakeProposition}");
                AudioManager.Instance.ChangeMusic(MusicTitle.TakingPicture);
                // Runs when the host receives its own echo of MakeProposition.
                HostHasStartedGame();//we observed the game and get everything we need
                break;

            case (int)GameState.MakeVote:
                AudioManager.Instance.ChangeMusic(MusicTitle.VotingSession);
                // Passes the room reference so VotingPage can listen to each question and write
                // currentQuestionId; OnVoteEnded moves the room to Score when voting ends.
                votingPage.ShowVotingPage(realtimeDB.Child("rooms").Child(myRoom.code), myRoom.players, myRoom.questions, OnVoteEnded);
                break;
        }
    }


    private void SendRoomState(GameState _newState)
    {
        // Only currentState is written, not the whole room; local state stays as it was until the
        // change comes back through OnRoomUpdate.
        realtimeDB.Child("rooms").Child(myRoom.code).Child("currentState").SetValueAsync((int)_newState);
    }


    private void OnVoteEnded()
    {
        SendRoomState(GameState.Score);
    }


    private void CheckPlayersPropositions()
    {
        Debug.Log($"Check every Players Propositions");
        // Rebuilds the per-player map from the latest room before checking.
        propositionsPerPlayers = myRoom.GetOrderedPlayerList().ToDictionary(x => x.id, x => myRoom.GetPropositionsByPlayer(x).ToArray());
        // Starts true and turns false on any proposition without a URL; a player with no
        // propositions adds nothing to the check.
        allPlayersHasProposedTwoPictures = true;

        foreach (KeyValuePair<string, Proposition[]> keyValue in propositionsPerPlayers)
        {
            Debug.Log($"proposition");
            foreach (Proposition proposition in keyValue.Value)
            {
                if (string.IsNullOrEmpty(proposition.photoUrl))
                {
                    Debug.Log($"player {proposition.owner.name} has a proposition without an URL");
                    allPlayersHasProposedTwoPictures = false;
                }
            }
        }
    }


    private void UpdateConnectedPlayerList(List<Player> _players)
    {
        // The sound plays on every room update in the waiting state, not only when someone joins.
        AudioManager.Instance.PlaySFX(playerJoinSFX);
        // Resetting first means labels past the player count keep their waiting text.
        ResetAllPlayerLabels();

        Debug.Log($"players count = {_players.Count}");
        List<Player> sortedPlayers = _players.OrderBy(x => x.creationDate).ToList();

        for (int i = 0; i < sortedPlayers.Count; i++)
        {
            Debug.Log($"player {i} = {sortedPlayers[i].name}");
            // Needs at least as many labels as players.
            waitingForPlayersLabels[i].text = sortedPlayers[i].name;
        }
    }


    private void QueryRoomsInDatabase(Action<List<Room>> callback)
    {
        Debug.Log("Querying rooms from the database", this);

        // The callback runs on the main thread.
        realtimeDB.Child("rooms").GetValueAsync().ContinueWithOnMainThread(task =>
        {
            if (task.IsFaulted)
            {
                Debug.LogException(task.Exception);
                // On failure, callers receive an empty list, so no code counts as used and nothing
                // is cleaned.
                callback?.Invoke(new List<Room>());
                return;
            }

            DataSnapshot roomsSnapshot = task.Result;

            if (roomsSnapshot.Value != null)
            {
                var roomsJSON = roomsSnapshot.GetRawJsonValue();
                Debug.Log($"Found some rooms:\n{roomsJSON}", this);

                // The rooms node is an object keyed by room code, so only its values are passed
                // on.
                var usedRoomCodesAndRoom = JsonConvert.DeserializeObject<Dictionary<string, Room>>(roomsJSON);

                callback?.Invoke(usedRoomCodesAndRoom.Values.ToList());
            }
            else
            {
                Debug.Log($"No rooms found in the database", this);
                callback?.Invoke(new List<Room>());
            }
        });
    }


    private void CleanOldRooms()
    {
        QueryRoomsInDatabase((onlineRooms) =>
        {
            // Rooms older than one hour by UTC are removed. creationDate is an OLE automation
            // date, that is days as a double.
            DateTime limit = DateTime.UtcNow.AddHours(-1);

            foreach (var room in onlineRooms)
            {
                // DateTime comparison ignores Kind, so the one-hour rule holds as written only if
                // creationDate was taken from UTC time.
                if (DateTime.FromOADate(room.creationDate) < limit)
                {
                    Debug.Log($"Room {room.code} has been created at {DateTime.FromOADate(room.creationDate)} and it's more than one hour old. Deleting it");
                    
                    // Each removal is started without waiting for the others.
                    realtimeDB.Child("rooms").Child(room.code).RemoveValueAsync()
                        .ContinueWithOnMainThread(task =>
                        {
                            if (task.IsFaulted)
                            {
                                Debug.LogException(task.Exception);
                                return;
                            }

                            Debug.Log($"Room {room.code} has been deleted");
                    });
                }
            }
        });
    }


    private async Task<bool> DoesPathExistAsync(StorageReference storageReference)
    {
        try
        {
            // Existence is checked by fetching metadata. Any error other than not-found is logged
            // and also returns false, so the caller skips deletion.
            await storageReference.GetMetadataAsync();
            return true; // Path exists
        }
        catch (StorageException ex)
        {
            if (ex.ErrorCode == StorageException.ErrorObjectNotFound)
            {
                return false; // Path does not exist
            }
            else
            {
                Debug.LogException(ex);
                return false; // Handle other possible errors
            }
        }
    }


    private async void DeleteRoomFiles()
    {
        // Copied before the first await, because myRoom may be null once the room removal callback
        // has run.
        string roomCode = myRoom.code;
        StorageReference roomFolder = FirebaseStorage.DefaultInstance.RootReference.Child(roomCode);
        bool roomFolderExists = await DoesPathExistAsync(roomFolder);

        if (roomFolderExists)
        {
            roomFolder.DeleteAsync().ContinueWithOnMainThread(task =>
            {
                if (task.IsCanceled || task.IsFaulted)
                {
                    Debug.LogException(task.Exception);
                    return;
                }

                Debug.Log($"Files of Room {roomCode} have been deleted");
            });
        }
        else
        {
            Debug.Log($"Path for Room {roomCode} does not exist, nothing to delete");
        }
    }


    private void ResetAllPlayerLabels()
    {
        // Labels are numbered from 1, so index 0 reads "Waiting for P1".
        for (int i = 0; i < waitingForPlayersLabels.Count; i++)
            waitingForPlayersLabels[i].text = $"Waiting for P{i + 1}";
    }
}
