/*
 * Quits the application when called; Unity ignores this in the Editor.
 */
using UnityEngine;
using UnityEngine.UI;

public class ExitButton : MonoBehaviour
{
    public void ExitGame()
    {
        Application.Quit();
    }
}
