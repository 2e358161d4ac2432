// Stand-in for Standard Assets' WaterBase as modified by the game (CellShift for the floating-origin cells) (Airmen build without Unity).
namespace UnityStandardAssets.Water
{
    using UnityEngine;

    [ExecuteInEditMode]
    public class WaterBase : MonoBehaviour
    {
        public Vector2Int cell;
        public void CellShift(Vector2Int newCell) => cell = newCell;
    }
}
