// Scene "build" (scene 0): the hangar.
using UnityEngine;

static partial class Scenes
{
    static void Hangar()
    {
        Camera();
        Make("Canvas", null, typeof(RectTransform), typeof(Canvas));
    }
}
