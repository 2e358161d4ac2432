/*
 * Forwards trigger and layer-play calls to an Animator, filled from this object on reset.
 */
using UnityEngine;

public class AnimatorFunctionExposer : MonoBehaviour
{
	[SerializeField] Animator a;
	public void SetTrigger(string t)
	{
		a.SetTrigger(t);
	}
	public void PlayLayer(int l)
	{
		a.Play(0, l);
	}
    private void Reset()
    {
		a = GetComponent<Animator>();
    }
}
