/*
 * Keeps the PromptList asset in step with the Firestore "prompts" collection. After
 * FirebaseInitializer signals readiness, it loads every document into the asset, replacing its
 * contents. Inspector menu items push the whole local list by erasing the collection and then
 * adding each prompt, push a single prompt, or give that prompt a new id. Firestore results are
 * handled on Unity's main thread through ContinueWithOnMainThread. db is set only in Initialize,
 * so the other methods need Firebase to be ready first.
 */
using System;
using Firebase.Extensions;
using Firebase.Firestore;
using UnityEngine;

public class PromptListLoader : MonoBehaviour
{

    public PromptList promptList;

    [Header("Enter a prompt here to push it to database")]
    public Prompt addPrompt;

    FirebaseFirestore db;

    void Awake()
    {
        // Initialize removes itself from the event, so the load runs once.
        FirebaseInitializer.Instance.onFirebaseReady += Initialize;
    }

    void Initialize()
    {
        FirebaseInitializer.Instance.onFirebaseReady -= Initialize;
        db = FirebaseFirestore.DefaultInstance;
        LoadPromptsFromFirestore();
    }

    [ContextMenu("Load Prompts From Firestore")]
    void LoadPromptsFromFirestore(){
        if (promptList == null)
        {
            Debug.LogError("You must provide a prompt list scriptable object", this);
            return;
        }

        db.Collection("prompts").GetSnapshotAsync().ContinueWithOnMainThread(task=> {
            if (task.IsFaulted || task.IsCanceled)
            {
                Debug.LogException(task.Exception);
                return;
            }
            var QuerySnapshot = task.Result;
            if (QuerySnapshot.Count > 0) {

                // The list is cleared only after at least one document arrives, so a failed or
                // empty query leaves the existing prompts in place.
                promptList.prompts.Clear();

                foreach (var document in QuerySnapshot.Documents)
                {
                    var docAsPrompt = document.ConvertTo<Prompt>();
                 
                    if (string.IsNullOrEmpty(docAsPrompt.id))
                    {
                        Debug.LogError("Found a prompt with an empty id. Stopping right here before anything bad happens.", this);
                        // Returning here keeps the prompts read before the bad document and drops
                        // the rest.
                        return;
                    }

                    promptList.prompts.Add(docAsPrompt);
                }

            } else {
                Debug.LogError("Couldn't get any prompts from Firestore", this);
            }
        });
    }

    [ContextMenu("Save Prompt list to Firestore")]
    void SavePromptsToFirestore(){

        // An empty local list would turn the save into a pure erase of the remote collection, so
        // it is refused.
        if (promptList.prompts.Count <= 0)
        {
            Debug.LogError("your prompt list is empty, I shouldn't save it to the database", this);
            return;
        }

        EraseFirestore(OnCleanComplete: () =>{
            foreach (Prompt prompt in promptList.prompts)
            {
                AddPromptToFirestore(prompt);
            }
        });
          
    }

    [ContextMenu("DELETE ALL Firestore")]
    void EraseFirestore(Action OnCleanComplete){
        db.Collection("prompts").GetSnapshotAsync().ContinueWithOnMainThread(task=> {
            if (task.IsFaulted || task.IsCanceled)
            {
                Debug.LogException(task.Exception);
                return;
            }
            var QuerySnapshot = task.Result;
            if (QuerySnapshot.Count > 0) {
                foreach (var document in QuerySnapshot.Documents)
	            {   
                    Debug.Log("deleting " + document.Id);
                    document.Reference.DeleteAsync();
                }
                Debug.Log("Database fully cleaned");

                OnCleanComplete?.Invoke();

            } else {
                Debug.LogWarning("Couldn't get any prompts from Firestore (maybe it wa empty)", this);
                // The callback still runs on an empty collection, so a save into an empty database
                // goes ahead.
                OnCleanComplete?.Invoke();
                return ;
            }
        });
    }


    [ContextMenu("Add Prompt To Firestore")]
    void AddPromptToFirestore(Prompt _prompt = null){

        // With no argument, as when run from the Inspector menu, the prompt typed into addPrompt
        // is pushed.
        if (_prompt == null){
            _prompt = addPrompt;
        }

        DocumentReference newEntry = db
                .Collection("prompts")
                .Document();

        newEntry.SetAsync(_prompt).ContinueWithOnMainThread(task =>{
            if (task.IsCompletedSuccessfully)
            {
                Debug.Log("prompt " + newEntry.Id + " has been added", this);
            } else {
                Debug.LogError("prompt " + newEntry.Id + " has not been added " + task.Exception.Message, this);
            }
        });

    }

    [ContextMenu("Generate Random Id")]
    void GenerateRandomId(){
        // Gives the Inspector prompt a new GUID before it is pushed with Add Prompt To Firestore.
        addPrompt.id = Guid.NewGuid().ToString();
    }

}
