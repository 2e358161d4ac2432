/*
 * Stores per-renderer grouping data: a serialized material group and low-quality renderer, plus a
 * runtime-only mesh group, vertex range, source mesh and matrix.
 */
using System;
using UnityEngine;

public class GroupableRend : MonoBehaviour
{
	public int materialGroup;

	[NonSerialized]
	public int meshGroup;

	[NonSerialized]
	public int vStart = -1;

	[NonSerialized]
	public int vEnd;

	public MeshRenderer lowQualityVersion;

	[NonSerialized]
	public Mesh sourceMesh;

	[NonSerialized]
	public Matrix4x4 matrix = Matrix4x4.identity;
}
