/*
 * Adds an array of 2D points, captureBeacons, to the MapData fields.
 */
using UnityEngine;

public class DMMapData : MapData
{
	public Vector2[] captureBeacons;
}
