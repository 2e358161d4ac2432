/*
 * Defines a player state snapshot: a position held relative to a platform object plus a world
 * rotation, copyable through CloneState.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Events;

public class BattlePlayerSync: MonoBehaviour
{
    [SerializeField]
    public class PlayerState
    {
        public Vector3 relativePosition = Vector3.zero;
        public GameObject relativePlatform;
        public Quaternion worldRotation = Quaternion.identity;

        /// <summary>
        /// Makes a shallow copy, so the platform reference is shared between the copies.
        /// </summary>
        public PlayerState CloneState(){
            return new PlayerState(){
                relativePosition = this.relativePosition,
                relativePlatform = this.relativePlatform,
                worldRotation = this.worldRotation
            };
        }
    }        
}
