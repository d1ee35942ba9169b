/*
 * Opens the url set in the Inspector through Application.OpenURL.
 */
using UnityEngine;
using UnityEngine.UI;

public class CreditButton : MonoBehaviour
{
    public string url;

    public void OpenLink()
    {
        Application.OpenURL(url);
    }
}
