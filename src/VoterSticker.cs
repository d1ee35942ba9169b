/*
 * Holds the label that shows a voter's name on a sticker.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class VoterSticker : MonoBehaviour
{
    public TextMeshProUGUI playerNameLabel;
}
