/*
 * Displays one proposition as a card: the owner's name, a photo fetched from Firebase Storage, and
 * one sticker per voter. Initialize resets the card for a new proposition by clearing the voter
 * list and its stickers. DisplayPicture first turns the stored Storage URL into a download URL and
 * then downloads the texture in a coroutine. UpdateVoters adds stickers only for voters not
 * already seen since the last Initialize.
 */
using Firebase.Extensions;
using Firebase.Storage;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class PropositionFrame : MonoBehaviour
{

    public RawImage picture;
    public GameObject voterStickerPrefab;
    public TextMeshProUGUI playerName;
    public Transform playerGrid;

    Proposition proposition;
    /// <summary>
    /// Players who already have a sticker; Contains matches them by Player's equality, which is
    /// reference equality unless Player overrides Equals.
    /// </summary>
    List<Player> currentVoters = new List<Player>();

    public void Initialize(Proposition _proposition){

        Debug.Log("Initializing " + _proposition.owner.name + "'s proposition", this);

        proposition = _proposition;
        currentVoters.Clear();
        foreach (Transform sticker in playerGrid)
        {
            Destroy(sticker.gameObject);
        }

        playerName.text = proposition.owner.name;
        
        // With no photo URL the RawImage keeps whatever texture it already showed.
        if (!string.IsNullOrEmpty(proposition.photoUrl))
        {
            DisplayPicture(proposition.photoUrl);
        }

    }

    void DisplayPicture(string _url){

        Debug.Log("Downloading " + _url);
        var storageRef = FirebaseStorage.DefaultInstance.GetReferenceFromUrl(_url);
        // The stored URL is a Storage reference, so it is exchanged for an HTTP download URL
        // before fetching.
        storageRef.GetDownloadUrlAsync().ContinueWithOnMainThread((Task<System.Uri> task) => {
            if (task.IsFaulted || task.IsCanceled) {
                Debug.LogException(task.Exception);
                return;
            }
            // Write Download URL to Console
            Debug.Log("Download URL: " + task.Result);
            // The continuation runs on the main thread, which StartCoroutine and the RawImage
            // update require.
            StartCoroutine( DownloadImage(task.Result.AbsoluteUri, _texture =>{
                 Debug.Log("Set texture in the raw image");
                picture.texture = _texture;
            }));
        });

    }

    IEnumerator DownloadImage(string _url, System.Action<Texture> callback_OnTextureDownloaded)
    {
        // The request is disposed after the download finishes, whether it succeeds or fails.
        using (UnityWebRequest request = UnityWebRequestTexture.GetTexture(_url))
        {
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError(request.error);
            }
            else
            {
                // On failure the callback is skipped, so the picture stays unchanged.
                callback_OnTextureDownloaded?.Invoke(((DownloadHandlerTexture)request.downloadHandler).texture);
                
            }
        }
    }

    public void UpdateVoters(List<Player> _newVoters){
        Debug.Log("There are some new voters for " + proposition.owner + "'s proposition", this);

        foreach (var _voter in _newVoters)
        {

            // The full voter list can be passed on every update; only newcomers get a sticker.
            if (currentVoters.Contains(_voter))
            {
                continue;
            }

            currentVoters.Add(_voter);
            var newVoterSticker = Instantiate(voterStickerPrefab, playerGrid);
            newVoterSticker.GetComponent<VoterSticker>().playerNameLabel.text = _voter.name;

            Debug.Log(_voter.name + " has just voted for " + proposition.owner.name + "'s proposition.");

        }

    }

}
