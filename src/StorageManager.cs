/*
 * Uploads the camera's current photo to Firebase Storage and records its address on a question's
 * proposition in the Realtime Database; it also downloads images by URL as textures. Both
 * references are set once Firebase reports readiness, so UploadPhoto needs that to have happened.
 */
using System.Collections;
using Firebase;
using Firebase.Database;
using Firebase.Storage;
using UnityEngine;
using UnityEngine.Networking;

public class StorageManager : MonoBehaviour
{
    public CameraManager cameraManager = null;

    StorageReference storage = null;
    DatabaseReference realtimeDB = null;



    private void Awake()
    {
        FirebaseInitializer.Instance.onFirebaseReady += Initialize;
    }

    private void Initialize()
    {
        FirebaseInitializer.Instance.onFirebaseReady -= Initialize;

        storage = FirebaseStorage.DefaultInstance.RootReference;
        realtimeDB = FirebaseDatabase.DefaultInstance.RootReference;
    }

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }


    public void UploadPhoto(string roomCode, string playerId, int question, int proposition)
    {
        // The photo is JPEG-encoded, and a new GUID names the file so that repeated uploads by one
        // player do not collide.
        byte[] jpg = cameraManager.GetPhoto().EncodeToJPG();
        var tempFileName = System.Guid.NewGuid().ToString();
        var root = "gs://YOUR_PROJECT_ID.appspot.com/";
        var path = roomCode + "/" + playerId + "/" + tempFileName + ".png";

        storage.Child(path).PutBytesAsync(jpg).ContinueWith(task =>
        {
            if (task.IsFaulted || task.IsCanceled)
            {
                Debug.LogException(task.Exception);
                return;
            }

            // The address is written only after a successful upload, into the photoUrl field that
            // RoomManager checks to count a proposition as done.
            realtimeDB.Child("rooms").Child(roomCode)
                .Child("questions").Child(question.ToString())
                .Child("propositions").Child(proposition.ToString())
                .Child("photoUrl").SetValueAsync(root + path);
        });

        
    }

    /// <summary>
    /// Must be run as a coroutine; on failure the error is logged and the callback is not invoked.
    /// </summary>
    public IEnumerator DownloadImage(string _url, System.Action<Texture> callback_OnTextureDownloaded)
    {
        using UnityWebRequest request = UnityWebRequestTexture.GetTexture(_url);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError(request.error);
        }
        else
        {
            callback_OnTextureDownloaded?.Invoke(((DownloadHandlerTexture)request.downloadHandler).texture);
        }
    }
}
