using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class PropositionDownload : MonoBehaviour
{
    public GameManager gameManager;
    public StorageManager storageManager;
    public Image[] btns;
    // Start is called before the first frame update
    void Start()
    {


    }

    // Update is called once per frame
    void Update()
    {

    }

    private void OnEnable()
    {
       
        // Dictionary value order is not guaranteed, so which proposition goes to which button is
        // not fixed.
        List<Proposition> propsition = gameManager.myRoom.questions[gameManager.myRoom.currentQuestionId].propositions.Values.ToList();

        // Assumes exactly two propositions and at least two buttons; fewer throws an out-of-range
        // exception.
        for (int i = 0; i < 2; i++)
        {
            int index = i;
            StartCoroutine(storageManager.DownloadImage(propsition[i].photoUrl, (Texture texture) =>
            {
                // The cast gives null if the texture is not a Texture2D; a zero pivot anchors the
                // sprite at its bottom-left corner.
                Sprite sprite = Sprite.Create( texture as Texture2D, new Rect(0.0f, 0.0f, texture.width, texture.height), Vector2.zero);
                btns[index].sprite = sprite;
            }));
        } 
    }

    private void OnDisable()
    {

    }
}
