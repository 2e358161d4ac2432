/*
 * Serializable holder for a weapon's audio sources, editable in the inspector.
 */
using UnityEngine;

[System.Serializable]
public class WeaponAudio
{
    public AudioSource[] audios;
}
