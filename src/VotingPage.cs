/*
 * Runs the host's voting screen. The questions are queued and each is shown in turn for votingTime
 * seconds, with the shared currentQuestionId written so players know which pair to vote on.
 * Database listeners on every question refresh the two proposition frames' voter lists while that
 * question is on screen. After the last question times out, the end callback fires once.
 */
using Firebase.Database;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class VotingPage : MonoBehaviour
{
    [Header("Scene References")]
    public PropositionFrame proposition1;
    public PropositionFrame proposition2;
    public TextMeshProUGUI currentPromptLabel;
    public TextMeshProUGUI timerLabel;

    [Header("Settings")]
    public float votingTime = 20.0f;

    [Header("Asset References")]
    public PromptList promptList;

    /// <summary>
    /// Questions not yet shown; ShowVotingPage fills the queue and Update dequeues one each time a
    /// timer expires.
    /// </summary>
    private Queue<Question> remainingQuestions = new Queue<Question>();
    private Question currentQuestion;
    /// <summary>
    /// MinValue makes Update do nothing; ShowQuestion sets it for each question and it is cleared
    /// after the last one.
    /// </summary>
    private DateTime endOfTimer = DateTime.MinValue;
    
    private DatabaseReference roomRef = null;
    private Dictionary<string, Player> currentPlayers;

    private Action OnVoteEnded;



    private void Update()
    {
        if (currentQuestion == null || endOfTimer == DateTime.MinValue)
            return;

        if (DateTime.Now < endOfTimer)
        {   
            TimeSpan remainingTime = endOfTimer - DateTime.Now;
            // D2 pads to two digits, so 7.9 s left shows "07".
            timerLabel.text = ((int)remainingTime.TotalSeconds).ToString("D2");
        }
        else
        {
            timerLabel.text = "0";

            // When the timer runs out the next question is shown; after the last one OnVoteEnded
            // fires once.
            if (remainingQuestions.Count > 0)
            {
                currentQuestion = remainingQuestions.Dequeue();
                ShowQuestion();
            }
            else
            {
                OnVoteEnded?.Invoke();
                endOfTimer = DateTime.MinValue;
            }
        }
    }


    public void ShowVotingPage(DatabaseReference _roomRef, Dictionary<string, Player> _currentPlayers, Dictionary<int, Question> _questions, Action _callback_OnVoteEnded)
    {
        Debug.Log("Initializing voting page");

        gameObject.SetActive(true);
        roomRef = _roomRef;
        currentPlayers = _currentPlayers;
        OnVoteEnded = _callback_OnVoteEnded;

        //listen for each question changed since we host first question
        Question[] questions = _questions.Values.ToArray();

        for (int i = 0; i < questions.Length; i++)
        {
            remainingQuestions.Enqueue(questions[i]);
            // Listeners are attached by position i, which matches each question's index when the
            // questions node is keyed 0 to n−1, as GeneratePrompts writes it; they are not removed
            // here.
            roomRef.Child("questions").Child(i.ToString()).ValueChanged += OnQuestionChanged;
        }

        // Needs at least one question, because Dequeue throws on an empty queue.
        currentQuestion = remainingQuestions.Dequeue();
        ShowQuestion();
    }


    private void ShowQuestion()
    {
        Debug.Log($"Show Question {currentQuestion.promptId}", this);
        // Players read currentQuestionId to know which pair to vote on.
        roomRef.Child("currentQuestionId").SetValueAsync(currentQuestion.index);

        Prompt prompt = promptList.GetPromptById(currentQuestion.promptId);
        currentPromptLabel.text = prompt.en;
        Debug.Log($"Prompt is {currentPromptLabel.text}", this);

        if (currentQuestion.propositions[0] != null)
            proposition1.Initialize(currentQuestion.propositions[0]);
        else
            Debug.Log("User has given no proposition", this);

        if (currentQuestion.propositions[1] != null)
            proposition2.Initialize(currentQuestion.propositions[1]);
        else
            Debug.Log("User has given no proposition", this);

        // Setting the timer here gives each question the full voting time.
        endOfTimer = DateTime.Now.AddSeconds(votingTime);
    }


    private void OnQuestionChanged(object sender, ValueChangedEventArgs _questionRef)
    {
        Debug.Log("a question value has changed, maybe someone has voted", this);

        // Changes to any question other than the one on screen are dropped.
        Question changedQuestion = JsonConvert.DeserializeObject<Question>(_questionRef.Snapshot.GetRawJsonValue());

        //check that this is the current question we are seeing
        if (changedQuestion.index != currentQuestion.index)
            return;

        Debug.Log($"someone has voted for {changedQuestion.index}", this);
        //we take the latest changes of the current question (for instance a new voter)
        currentQuestion.propositions = changedQuestion.propositions; //we replace all propositions for the question

        UpdateVoters();
    }


    private void UpdateVoters()
    {
        if (currentQuestion.propositions.Count == 0)
            return;

        if (currentQuestion.propositions[0] != null)
        {
            var votersForProp1 = new List<Player>();

            if (currentQuestion.propositions[0].voters != null)
            {
                foreach (var voter in currentQuestion.propositions[0].voters)
                {
                    // Every voter id must be a key of currentPlayers, or the lookup throws.
                    votersForProp1.Add(currentPlayers[voter]);
                }

                // A frame is refreshed only when its proposition has a voters list; otherwise it
                // keeps showing its previous voters.
                proposition1.UpdateVoters(votersForProp1);
            }
        }

        if (currentQuestion.propositions[1] != null)
        {
            var votersForProp2 = new List<Player>();

            if (currentQuestion.propositions[1].voters != null)
            {
                foreach (var voter in currentQuestion.propositions[1].voters)
                {
                    votersForProp2.Add(currentPlayers[voter]);
                }

                proposition2.UpdateVoters(votersForProp2);
            }
        }
    }
}
