/*
 * Sets the global shader float _Frost to 1 on Start, in edit mode as well as play mode.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ShaderVarDefaulter : MonoBehaviour
{
    void Start()
    {
        Shader.SetGlobalFloat("_Frost", 1.0f);
    }
}
