/*
 * Makes an object visible only over its parent connection, by accepting that connection alone as
 * an observer and rebuilding the observer set as just parent.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class NetworkIdentitySolo : NetworkBehaviour
{
	public NetworkConnection parent;

	public override bool OnCheckObserver(NetworkConnection newObserver)
	{
		return parent == newObserver;
	}

	public override bool OnRebuildObservers(HashSet<NetworkConnection> newObservers, bool initial)
	{
		newObservers.Clear();
		newObservers.Add(parent);
		// Returning true makes the networking system use this one-entry set instead of its default
		// observers.
		return true;
	}
}
