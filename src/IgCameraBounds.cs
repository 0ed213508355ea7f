/*
 * Passes its convex bound and height map to the IgCamera on a game object given to OnInstantiate,
 * if that object has one.
 */
using UnityEngine;

[RequireComponent(typeof(IgSingletonPrefabRef))]
public class IgCameraBounds : MonoBehaviour {
	[HideInInspector]
	public IgConvexPolygon convex = new IgConvexPolygon();
	[HideInInspector]
	public IgHeightMap heightMap = new IgHeightMap();
	
	
	private void OnInstantiate(GameObject go) {
		IgCamera cam = go.GetComponent<IgCamera>();
		if (cam != null) {
			cam.SetBounds(convex);
			cam.SetHeightMap(heightMap);
		}
	}
};
