/*
 * Keeps the global shader keywords WATER_VERTEX_DISPLACEMENT_ON and _OFF matching this component's
 * enabled state, in the editor too. Each handler sets one keyword and clears the other, so exactly
 * one is active. Awake calls whichever handler matches the current state, so a disabled component
 * still sets the OFF keyword.
 */
using UnityEngine;
using System.Runtime.ExceptionServices;

namespace UnityStandardAssets.Water
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(WaterBase))]
    public class Displace : MonoBehaviour
    {
        public void Awake()
        {
            if (enabled)
            {
                OnEnable();
            }
            else
            {
                OnDisable();
            }
        }

        public void OnEnable()
        {
            Shader.EnableKeyword("WATER_VERTEX_DISPLACEMENT_ON");
            Shader.DisableKeyword("WATER_VERTEX_DISPLACEMENT_OFF");
        }

        public void OnDisable()
        {
            Shader.EnableKeyword("WATER_VERTEX_DISPLACEMENT_OFF");
            Shader.DisableKeyword("WATER_VERTEX_DISPLACEMENT_ON");
        }
    }
}
