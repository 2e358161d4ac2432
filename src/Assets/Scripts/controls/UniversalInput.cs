/*
 * Keeps a shared table of input actions so game code can poll buttons, axes and vectors by a
 * UniversalControl index instead of by name. Awake fills the static CurrentInput from the
 * PlayerInput component, storing the current action map and copying actions into the table in
 * enumeration order. Each On... handler then overwrites one fixed slot with the action from its
 * callback context, so a slot holds whichever action last reported into it. The string-based
 * readers are marked obsolete and go through GetInputs, doing a name lookup each call.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class UniversalInput : MonoBehaviour
{
	/// <summary>
	/// Holds the polling state, and a single static instance is shared by every UniversalInput and
	/// every caller.
	/// </summary>
	public class CurrentInput
	{
		/// <summary>
		/// Slots are indexed by casting a UniversalControl to int, and 66 entries cover indices 0
		/// to 65. A slot nothing filled stays null, so reading it throws NullReferenceException.
		/// </summary>
		public InputAction[] inputCallbacks = new InputAction[66];

		/// <summary>
		/// The map used by the obsolete name-based readers and by the enable, disable and reset
		/// methods.
		/// </summary>
		public InputActionMap iam;

		[System.Obsolete]
		public bool GetButton(string inputName)
		{
			return GetInputs.GetButton(iam, inputName);
		}

		public bool GetButton(UniversalControl uc)
		{
			// Only a positive value counts as held, so an action reading negative, such as an axis
			// pushed the other way, returns false.
			return inputCallbacks[(int)uc].ReadValue<float>() > 0f;
		}

		[System.Obsolete]
		public bool GetButtonDown(string inputName)
		{
			return GetInputs.GetButtonDown(iam, inputName);
		}

		public bool GetButtonDown(UniversalControl uc)
		{
			// True only in a frame where the action triggered and its value is still nonzero. For
			// example, a triggered action reading 0 returns false.
			return inputCallbacks[(int)uc].ReadValue<float>() != 0f && inputCallbacks[(int)uc].triggered;
		}

		[System.Obsolete]
		public bool GetButtonUp(string inputName)
		{
			return GetInputs.GetButtonUp(iam, inputName);
		}

		[System.Obsolete]
		public float GetAxis(string inputName)
		{
			// Scaled by unscaled frame time, so the result ignores Time.timeScale: an axis of 1 at
			// 0.02 s gives 0.02.
			float axis = GetInputs.GetAxis(iam, inputName);
			float unscaledDeltaTime = Time.unscaledDeltaTime;
			return axis * unscaledDeltaTime;
		}

		public float GetAxis(UniversalControl uc)
		{
			float axis = inputCallbacks[(int)uc].ReadValue<float>();
			// Scaled by Time.deltaTime, so with timeScale 0 the result is 0, and an axis of 0.5 at
			// 0.016 s gives 0.008.
			float deltaTime = Time.deltaTime;
			return axis * deltaTime;
		}

		[System.Obsolete]
		public float GetAxisRaw(string inputName)
		{
			return GetInputs.GetAxis(iam, inputName);
		}

		public float GetAxisRaw(UniversalControl uc)
		{
			// Returns the value with no time scaling, unlike GetAxis.
			float result = inputCallbacks[(int)uc].ReadValue<float>();
			return result;
		}

		[System.Obsolete]
		public Vector2 GetVector2(string inputName)
		{
			return GetInputs.GetVector2(iam, inputName);
		}

		public Vector2 GetVector2(UniversalControl uc)
		{
			return inputCallbacks[(int)uc].ReadValue<Vector2>();
		}

		public void ResetInput()
		{
			// Disabling the map cancels its actions in progress, and enabling it again starts them
			// from a fresh state.
			iam.Disable();
			iam.Enable();
		}

		public void DisableInput()
		{
			iam.Disable();
		}

		public void EnableInput()
		{
			iam.Enable();
		}
	}

	[SerializeField]
	private PlayerInput pi;

	/// <summary>
	/// Static and created when the class loads, so it exists before any Awake runs. A second
	/// UniversalInput running Awake overwrites its map and table.
	/// </summary>
	public static CurrentInput currentInput = new CurrentInput();

	private void Awake()
	{
		// Records the map PlayerInput has active when Awake runs, which is the map the name-based
		// readers and the enable, disable and reset methods act on.
		currentInput.iam = pi.currentActionMap;
		int num = 0;
		// pi.actions enumerates the actions of every map in the asset, so the initial slot order
		// follows the asset's order until callbacks overwrite slots.
		foreach (InputAction action in pi.actions)
		{
			// Actions past the 66th are counted but not stored, which keeps the loop inside the
			// array.
			if (num < currentInput.inputCallbacks.Length)
			{
				currentInput.inputCallbacks[num] = action;
			}
			num++;
		}
	}

	/// <summary>
	/// Each handler like this stores the action from its callback into a fixed slot. The
	/// UniversalControl getters read that slot by (int)uc, so the slot number must equal the
	/// control's enum value.
	/// </summary>
	public void OnHorizontal(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[0] = context.action;
	}

	public void ResetInput()
	{
	}

	public void OnVertical(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[1] = context.action;
	}

	public void OnLmb(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[2] = context.action;
	}

	public void OnChat(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[3] = context.action;
	}

	public void OnTeamChat(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[4] = context.action;
	}

	public void OnSubmit(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[5] = context.action;
	}

	public void OnRmb(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[6] = context.action;
	}

	public void OnPickcube(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[7] = context.action;
	}

	public void On_1(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[8] = context.action;
	}

	public void On_2(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[9] = context.action;
	}

	public void On_3(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[10] = context.action;
	}

	public void On_4(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[11] = context.action;
	}

	public void OnCycle(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[12] = context.action;
	}

	public void OnRotPart(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[13] = context.action;
	}

	public void OnActivate(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[14] = context.action;
	}

	/// <summary>
	/// Writes slot 59, outside the running sequence the neighbouring handlers follow.
	/// </summary>
	public void OnJump(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[59] = context.action;
	}

	public void OnSpect(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[15] = context.action;
	}

	public void OnUndoZ(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[16] = context.action;
	}

	public void OnSendChat(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[17] = context.action;
	}

	public void OnRedoY(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[18] = context.action;
	}

	public void OnDismount(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[19] = context.action;
	}

	public void OnReload(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[20] = context.action;
	}

	public void OnShiftD(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[21] = context.action;
	}

	public void OnShiftU(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[22] = context.action;
	}

	public void OnShiftB(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[23] = context.action;
	}

	public void OnShiftF(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[24] = context.action;
	}

	public void OnShiftR(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[25] = context.action;
	}

	public void OnShiftL(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[26] = context.action;
	}

	public void OnTab(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[27] = context.action;
	}

	public void OnAscDesc(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[28] = context.action;
	}

	public void OnMouseX(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[29] = context.action;
	}

	public void OnRightStickX(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[30] = context.action;
	}

	public void OnMouseY(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[31] = context.action;
	}

	public void OnRightStickY(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[32] = context.action;
	}

	public void OnCrouch(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[33] = context.action;
	}

	public void OnCancel(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[34] = context.action;
	}

	public void OnShipf(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[35] = context.action;
	}

	public void OnShipr(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[36] = context.action;
	}

	public void OnShiptr(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[37] = context.action;
	}

	public void OnShiptl(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[38] = context.action;
	}

	public void OnShipa(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[39] = context.action;
	}

	public void OnShipd(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[40] = context.action;
	}

	public void OnShipBrake(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[41] = context.action;
	}

	public void OnWheel(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[42] = context.action;
	}

	public void OnUneq(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[43] = context.action;
	}

	public void OnEq1(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[44] = context.action;
	}

	public void OnEq2(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[45] = context.action;
	}

	/// <summary>
	/// Writes slot 1, the same slot as OnVertical, so whichever of the two fires last owns it.
	/// </summary>
	public void OnNewaction(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[1] = context.action;
	}

	public void OnEq3(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[46] = context.action;
	}

	public void OnLadder(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[47] = context.action;
	}

	public void OnPlace(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[48] = context.action;
	}

	public void OnDelete(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[49] = context.action;
	}

	public void OnSpawnEAI(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[50] = context.action;
	}

	public void OnSpawnFCopy(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[51] = context.action;
	}

	public void OnSpawnECopy(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[52] = context.action;
	}

	public void OnSpawnShip(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[53] = context.action;
	}

	public void OnSwapChan(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[54] = context.action;
	}

	public void OnDropItem(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[55] = context.action;
	}

	public void OnTertiaryAtk(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[56] = context.action;
	}

	public void OnCrewOrders(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[57] = context.action;
	}

	public void OnZoomAdjust(InputAction.CallbackContext context)
	{
		currentInput.inputCallbacks[58] = context.action;
	}

	public void OnMousePosition(InputAction.CallbackContext context)
	{
		// Slot 60 is the highest any handler writes, so slots 61 to 65 hold only what Awake
		// copied.
		currentInput.inputCallbacks[60] = context.action;
	}
}
