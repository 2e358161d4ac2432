/*
 * Drives the "Spin Shards" animation from the shared match time so every client shows the same
 * pose, ping-ponging past the clip's end. With no active network client, the animation stays
 * disabled.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public class DriveWithMatchTime : MonoBehaviour
{
	private AnimationState state;
	void Start()
	{
		GetComponent<Animation>().animatePhysics = true;
		state = GetComponent<Animation>()["Spin Shards"];
		state.wrapMode = WrapMode.PingPong;
		if(!NetworkClient.active)
		{
			enabled = false;
			state.enabled = false;
		}
	}
    // Update is called once per frame
    void Update()
    {
        state.time = GMData.GMDataScript.matchTime;
    }
}
