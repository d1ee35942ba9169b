/*
 * Editable prompt asset; an Inspector menu item adds entries with a fresh GUID id, and entries are
 * looked up by id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "PromptList", menuName = "ScriptableObjects/Prompt List", order = 1)]
public class PromptList : ScriptableObject
{
    [ContextMenu("Create Entry")]
    void CreateEntry(){
        Prompt newPrompt = new Prompt(){ id = Guid.NewGuid().ToString() };
        prompts.Add(newPrompt);
    }

    public List<Prompt> prompts = new List<Prompt>();

    public Prompt GetPromptById(string _id){
        // Returns null when no id matches, and the first match when ids repeat.
        return prompts.Find(x => x.id == _id);
    }

}
