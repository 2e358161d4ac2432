/*
 * Pitches the camera from vertical mouse input, within -85 to 85 degrees, while no menu or chat is
 * open. Start loads field of view, sensitivity and inversion from PlayerPrefs, and the settings
 * menu event keeps them current afterwards. The subscription made in Start is removed in
 * OnDestroy, so the static event never calls back into a destroyed camera.
 */
using UnityEngine;

public class camera : MonoBehaviour
{


	public GameObject player;
	private Vector3 rot = new Vector3();
	private Vector3 v3Rotate;

	float min = -85;
	float max = 85;

	public float sensitivity;

	public int invert = 1;

	[SerializeField] Camera mainCamera, uiCamera;


	void Start()
	{
		uiCamera.fieldOfView = mainCamera.fieldOfView = PlayerPrefs.GetInt("fov", (int)mainCamera.fieldOfView);

		sensitivity = PlayerPrefs.GetFloat("sensitvity");
		invert = PlayerPrefs.GetInt("invertLook", invert);
		// A missing key reads as 0, so both an unset and a very low sensitivity fall back to 10.
		if (sensitivity < 2)
		{
			sensitivity = 10;
		}

		//set camera offset
		transform.localEulerAngles = v3Rotate;

		SettingsMenu.SettingsUpdateEvent += SettingsChange;
	}

	//same as sattings change event
	void SettingsChange(SettingsMenu sm)
	{
		sensitivity = sm.sensitivitySlider.value;
		uiCamera.fieldOfView = mainCamera.fieldOfView = sm.fovSlider.value;
		invert = sm.invertToggle.isOn ? -1 : 1;
	}

	// Update is called once per frame
	void Update()
	{
		if (!focus.menuTog && !ChatManager.chatManager.chatting)
		{
			// Input is scaled by a fixed factor, 0.0167, rather than by frame time, and invert is
			// 1 or -1.
			v3Rotate.x += UniversalInput.currentInput.GetAxisRaw(UniversalControl.mouseY) * sensitivity * 0.0167f * invert;
			v3Rotate.x = Mathf.Clamp(v3Rotate.x, min, max);
			// The accumulated pitch is applied negated.
			transform.localEulerAngles = -v3Rotate;
		}
	}

	private void OnDestroy()
	{
		SettingsMenu.SettingsUpdateEvent -= SettingsChange;
	}
}
