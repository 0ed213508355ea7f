using UnityEngine;

public class IgCameraLocator : MonoBehaviour {
	public Transform locator;
	// Use this for initialization
	void Awake () {
		// When no locator is assigned, this object's own transform is used.
		if (locator == null) {
			locator = this.transform;
		}
	}
}
