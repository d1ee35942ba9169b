using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class FunnyText : MonoBehaviour
{
    public List<string> texts;

    // Start is called before the first frame update
    void Start()
    {
        // Range with int bounds excludes the upper bound, so any index is valid; an empty list
        // throws.
        GetComponent<TextMeshProUGUI>().text = texts[Random.Range(0, texts.Count)];
    }
}
