/*
 * Shows voter names on a fixed set of blocks, one block per voted player, in list order.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class ShowPlayerVote : MonoBehaviour
{
    public List<GameObject> playersPrefab = new List<GameObject>();

    private void Start()
    {

    }

    private void Update()
    {

    }

    public void ShowBlockWithPlayerName(List<Player> _votedPlayers)
    {
        // If there are more players than blocks, nothing changes. Blocks are only switched on,
        // never off here, and a null player leaves its block as it was.
        if (playersPrefab.Count < _votedPlayers.Count)
            return;

        for (int i = 0; i < _votedPlayers.Count; i++)
        {
            Player player = _votedPlayers[i];

            if (player == null)
                continue;

            playersPrefab[i].SetActive(true);
            playersPrefab[i].GetComponentInChildren<TextMeshProUGUI>().text = player.name;
        }
    }
}
