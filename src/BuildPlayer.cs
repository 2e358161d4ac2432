/*
 * Eases this object toward target values assigned from outside: each frame the position, the
 * body's look rotation and the eye's look rotation all move part of the way toward their desired
 * values.
 */
using UnityEngine;
using Steamworks;

public class BuildPlayer : MonoBehaviour
{
    public CSteamID owner;

    public Vector3 desiredPosition;

    public Transform bod, eye;

    public bool destroyed = false;
	[SerializeField] float lerpSpeed = 5;

    public TMPro.TextMeshPro textMesh;

    public Quaternion desiredLookDirection, desiredEyeDirection;
    [SerializeField] float lookLerpSpeed;

    private void Update()
    {
        eye.localRotation = Quaternion.Lerp(eye.localRotation, desiredEyeDirection, Time.deltaTime * lookLerpSpeed);
        bod.localRotation = Quaternion.Lerp(bod.localRotation, desiredLookDirection, Time.deltaTime * lookLerpSpeed);
        // The lerp factor is deltaTime times speed, so lerpSpeed 5 at 60 frames per second closes
        // about 8 percent of the remaining gap each frame.
        transform.position = Vector3.Lerp(transform.position, desiredPosition, Time.deltaTime * lerpSpeed);
    }
}
