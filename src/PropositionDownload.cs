using Firebase.Extensions;
using Firebase.Storage;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

public class PropositionDownload : MonoBehaviour
{
    public GameManager gameManager;
    public StorageManager storageManager;
    public Image[] btns;
    int shownQuestionId;
    // Start is called before the first frame update
    void Start()
    {


    }

    // Update is called once per frame
    void Update()
    {
        // The TV moves currentQuestionId on to each question it shows; the pair shown follows it.
        if (gameManager.myRoom.currentQuestionId != shownQuestionId)
        {
            OnEnable();
        }
    }

    private void OnEnable()
    {
        shownQuestionId = gameManager.myRoom.currentQuestionId;
        // Dictionary value order is not guaranteed, so which proposition goes to which button is
        // not fixed.
        List<Proposition> propsition = gameManager.myRoom.questions[gameManager.myRoom.currentQuestionId].propositions.Values.ToList();

        // Assumes exactly two propositions and at least two buttons; fewer throws an out-of-range
        // exception.
        for (int i = 0; i < 2; i++)
        {
            int index = i;
            // The stored photoUrl is a Storage reference URL, resolved to a download URL first.
            FirebaseStorage.DefaultInstance.GetReferenceFromUrl(propsition[i].photoUrl).GetDownloadUrlAsync().ContinueWithOnMainThread((Task<System.Uri> task) =>
            {
                if (task.IsFaulted || task.IsCanceled)
                {
                    Debug.LogException(task.Exception);
                    return;
                }
                StartCoroutine(storageManager.DownloadImage(task.Result.AbsoluteUri, (Texture texture) =>
                {
                    // The cast gives null if the texture is not a Texture2D; a zero pivot anchors the
                    // sprite at its bottom-left corner.
                    Sprite sprite = Sprite.Create( texture as Texture2D, new Rect(0.0f, 0.0f, texture.width, texture.height), Vector2.zero);
                    btns[index].sprite = sprite;
                }));
            });
        } 
    }

    private void OnDisable()
    {

    }
}
