/*
 * Switches the phone's screens by turning panel GameObjects on and off, starting from the
 * connection panel. Each Show method hides only the panel or panels expected to come before it and
 * then shows its own. This gives the order: waiting room, before start, take picture, then waiting
 * or voting, then end game. Calling them in another order leaves the earlier panel visible.
 */
using UnityEngine;
using Firebase.Firestore;

public class PhoneLoop : MonoBehaviour
{
    public GameObject homeConnection;
    public GameObject WaitingRoom;
    public GameObject BeforeStart;
    public GameObject TakePicture;
    public GameObject VotePicture;
    public GameObject WaitingOtherPlayers;
    public GameObject EndGame;

    // Start is called before the first frame update
    void Start()
    {
        // Only homeConnection is turned on here; every other panel keeps the active state the
        // scene gave it.
        homeConnection.SetActive(true);
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    void ShowWaititngRoom()
    {
        homeConnection.SetActive(false);
        WaitingRoom.SetActive(true);
    }
    void ShowBeforeStart()
    {
        WaitingRoom.SetActive(false);
        BeforeStart.SetActive(true);
    }
    void ShowTakePicture()
    {
        BeforeStart.SetActive(false);
        TakePicture.SetActive(true);
    }
    void showWaitingOtherPlayers()
    {
        // The waiting panel can follow either taking a picture or voting, so both possible
        // predecessors are checked and hidden.
        if(TakePicture.activeInHierarchy)
        {
            TakePicture.SetActive(false);
        }
        if(VotePicture.activeInHierarchy)
        {
            VotePicture.SetActive(false);
        }
        WaitingOtherPlayers.SetActive(true);
    }
    void ShowVotePicture()
    {
        if(TakePicture.activeInHierarchy)
        {
            TakePicture.SetActive(false);
        }
        if(WaitingOtherPlayers.activeInHierarchy)
        {
            WaitingOtherPlayers.SetActive(false);
        }
        VotePicture.SetActive(true);
    }
    void ShowEndGame()
    {
        // Only the waiting panel is hidden, so the end screen expects to be reached from waiting.
        WaitingOtherPlayers.SetActive(false);
        EndGame.SetActive(true);
    }

    /// <summary>
    /// Run from the component's Inspector context menu to step into the waiting room without a real
    /// connection.
    /// </summary>
    [ContextMenu("Fake Player Connection")]
    private void FakePlayerConnection(){
        ShowWaititngRoom();
    }

}
