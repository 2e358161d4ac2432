/*
 * Base tutorial asset whose GetText adds nothing; subclasses override it to build page content.
 */
using System.Collections.Generic;
using UnityEngine;

public class TutorialBase : ScriptableObject {
    public virtual void GetText(GameObject textPrefab,Transform textParent, List<Texture> generatedTextures, List<GameObject> generatedTexts ) {
    }
}
