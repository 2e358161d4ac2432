/*
 * Declares one query that reports whether the player has authority.
 */
using UnityEngine;

public interface ICannonAuthoritySource {
    bool GetPlayerHasAuthority();
}
