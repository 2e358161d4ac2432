/*
 * Moves a free-flying camera rig while the cursor is hidden: mouse X turns the body, mouse Y tilts
 * the head, and the movement axes translate the body. The menu button toggles between this mode
 * and a visible, unlocked cursor.
 */
using UnityEngine;

public class VXTCameraController : MonoBehaviour
{
    [SerializeField] Transform headTransform, bodyTransform;
    [SerializeField] float movementSpeed=10, sensitivity=1;
    Vector3 headRotation = Vector3.zero;
    float maxHeadAngle = 89;

    void Update()
    {
        if (!Cursor.visible)
        {
            bodyTransform.Rotate(0, UniversalInput.currentInput.GetAxisRaw(UniversalControl.mouseX) * sensitivity, 0f, Space.Self);
            headRotation.x -= UniversalInput.currentInput.GetAxisRaw(UniversalControl.mouseY) * sensitivity;
            // Pitch is clamped to ±89 degrees, so the view never passes straight up or down.
            headRotation.x = Mathf.Clamp(headRotation.x, -maxHeadAngle, maxHeadAngle);
            headTransform.localEulerAngles = headRotation;
            // Vertical motion uses world space and horizontal motion follows the body's own axes.
            // Both scale with deltaTime so the speed is per second.
            bodyTransform.Translate(0, UniversalInput.currentInput.GetAxis(UniversalControl.jump) * movementSpeed * Time.deltaTime, 0, Space.World);
            bodyTransform.Translate(UniversalInput.currentInput.GetAxis(UniversalControl.moveHorizontal) * movementSpeed * Time.deltaTime, 0, UniversalInput.currentInput.GetAxis(UniversalControl.moveForward) * movementSpeed * Time.deltaTime, Space.Self);
            
            if (UniversalInput.currentInput.GetButtonDown(UniversalControl.openMenus))
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
        }
        else if (UniversalInput.currentInput.GetButtonDown(UniversalControl.openMenus))
        {
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }
    }
}
