/*
 * Keeps hideThis active only when the current game mode is in the list, so an empty list always
 * hides it.
 */
using UnityEngine;
using System.Linq;

public class HideInGameMode : MonoBehaviour
{
    [SerializeField] GameObject hideThis;

    [SerializeField] GameModesData.GameModes[] showInModes = new GameModesData.GameModes[0];

    void Start()
    {
        hideThis.SetActive(showInModes.Contains(GMData.GMDataScript.GameMode));
    }
}
