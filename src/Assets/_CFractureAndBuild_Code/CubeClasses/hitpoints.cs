/*
 * Holds one counter, backupCt, which starts at -1 and is skipped by Unity serialization.
 */
using System;
using UnityEngine;

public class hitpoints : MonoBehaviour
{
    [NonSerialized]
    public int backupCt = -1;
}
