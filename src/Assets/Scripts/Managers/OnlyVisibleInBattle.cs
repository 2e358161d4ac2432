/*
 * Controls which clients see an object in battle. In sandbox mode every connection may observe it.
 * Otherwise only connections in lobbyOverrides' battle-ready set qualify, and even those only when
 * spawnOutOfBattle is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class OnlyVisibleInBattle : NetworkBehaviour
{
	[SerializeField]
	bool spawnOutOfBattle;

	public override bool OnCheckObserver(NetworkConnection newObserver)
	{
		if (GMData.GMDataScript && GMData.GMDataScript.GameMode == GameModesData.GameModes.sand)
		{
			return true;
		}

		if (!NetworkManager.singleton.GetComponent<lobbyOverrides>().connectionsReadyForBattle.Contains(newObserver))
		{
			return false;
		}
		return spawnOutOfBattle;
	}
	
	public override bool OnRebuildObservers(HashSet<NetworkConnection> newObservers, bool initial)
	{
		// Outside sandbox mode, the observers become exactly the battle-ready connections that are
		// non-null and ready. If GMDataScript is missing or the mode is sandbox, it returns false
		// and the default rebuild applies.
		if (GMData.GMDataScript && GMData.GMDataScript.GameMode != GameModesData.GameModes.sand)
		{
			newObservers.Clear();
			foreach (var conn in NetworkManager.singleton.GetComponent<lobbyOverrides>().connectionsReadyForBattle)
			{
				if (conn == null || !conn.isReady) continue;
				newObservers.Add(conn);
			}
			return true;
		}
		return false;
	}
}
