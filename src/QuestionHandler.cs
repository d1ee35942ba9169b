/*
 * Runs the phone's picture-taking step. On enable it gets the current player's questions from the
 * room, shows the English text of the matching prompt, and resumes the webcam. Each submit uploads
 * a photo for the current question into that player's proposition slot. It then moves to the
 * second question, or after the second question sets the room state to MakeVote. The question
 * counter is 1-based and resets when the object is disabled.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public class QuestionHandler : MonoBehaviour
{
    public GameObject managers;
    GameManager gameManager;
    public TextMeshProUGUI explainText;
    public PromptList promptList;

    /// <summary>
    /// 1-based, so list reads use currentQuestion - 1; only values 1 and 2 are used.
    /// </summary>
    int currentQuestion = 1;

    List<Question> player2questions;



    private void OnEnable()
    {
        gameManager = managers.GetComponent<GameManager>();
        player2questions = gameManager.myRoom.GetQuestionsByPlayer(gameManager.currentPlayer);
        Redraw(currentQuestion);
    }

    private void OnDisable()
    {
        player2questions = null;
        currentQuestion = 1;
    }

    private void Redraw(int currentQuestion)
    {

        // Prompt text comes from the local asset, so the PromptList must already hold the prompt
        // ids the room's questions use.
        var prompt = promptList.prompts.Find(x => x.id == player2questions[currentQuestion -1].promptId);
        Debug.Log(JsonUtility.ToJson(prompt));

        explainText.SetText(prompt.en);
        // Expects a CameraManager on this same GameObject.
        gameObject.GetComponent<CameraManager>().WebcamResume();
    }

    int GetPropRef(Player player)
    {
        // First throws if the player has no proposition.
        return gameManager.myRoom.questions[player2questions[currentQuestion -1].index].propositions.First(x => x.Value.owner.id == player.id).Key;
    }

    //Button
    #region Button Functions
    public void OnSubmitButton()
    { 
        managers.GetComponent<StorageManager>().UploadPhoto(gameManager.myRoom.code, gameManager.currentPlayer.id, player2questions[currentQuestion - 1].index, GetPropRef(gameManager.currentPlayer));
        // Each player answers two questions: the first submit shows the second, and the second
        // submit moves the game to voting.
        if (currentQuestion < 2)
        {
            currentQuestion++;
            Redraw(currentQuestion);
        }
        else
        {
            gameManager.myRoom.currentState = (int)GameState.MakeVote;
        }

    }
    #endregion

    // Start is called before the first frame update
    void Start()
    {


    }

    // Update is called once per frame
    void Update()
    {

    }
}
