/*
 * Fires an inspector-set event when a trigger is entered and another when it is left. A disable
 * while occupied also fires the exit event once.
 */
using UnityEngine;
using UnityEngine.Events;

public class OnTriggerEnterAction : MonoBehaviour
{
	[SerializeField]
	UnityEvent action;

	[SerializeField]
	UnityEvent exitAction;

	bool occupied;

	void OnTriggerEnter()
	{
		action.Invoke();
		occupied = true;
	}

	void OnTriggerExit()
	{
		exitAction.Invoke();
		occupied = false;
	}

	void OnDisable()
	{
		// The occupied flag makes sure the exit action runs once when the object is disabled while
		// something is still inside the trigger.
		if(occupied)
		{
			occupied = false;
			exitAction.Invoke();
		}
	}
}
