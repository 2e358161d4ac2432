/*
 * Extension methods that look up an input action by name in an action map and read it as a button,
 * an axis or a 2D vector, with a new lookup on each call.
 */
using UnityEngine;
using UnityEngine.InputSystem;

internal static class GetInputs
{
	public static bool GetButton(this InputActionMap m, string inputName)
	{
		// An unknown name makes FindAction return null, and the next line then throws
		// NullReferenceException.
		InputAction action = m.FindAction(inputName, throwIfNotFound: false);
		return action.ReadValue<float>() > 0f;
	}

	public static bool GetButtonDown(this InputActionMap m, string inputName)
	{
		InputAction action = m.FindAction(inputName, throwIfNotFound: false);
		return action.triggered;
	}

	public static bool GetButtonUp(this InputActionMap m, string inputName)
	{
		InputAction action = m.FindAction(inputName, throwIfNotFound: false);
		// Reads the same triggered flag that GetButtonDown reads.
		return action.triggered;
	}

	public static float GetAxis(this InputActionMap m, string inputName)
	{
		InputAction action = m.FindAction(inputName, throwIfNotFound: false);
		return action.ReadValue<float>();
	}

	public static Vector2 GetVector2(this InputActionMap m, string inputName)
	{
		InputAction action = m.FindAction(inputName, throwIfNotFound: false);
		return action.ReadValue<Vector2>();
	}
}
