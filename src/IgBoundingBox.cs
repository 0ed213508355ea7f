/*
 * Stores a box size and a color; the component also runs in edit mode.
 */
using UnityEngine;

[ExecuteInEditMode]
public class IgBoundingBox : MonoBehaviour
{
	public Vector3 size;

	public Color col = Color.red;
}
