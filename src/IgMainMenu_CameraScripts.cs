/*
 * On Awake, when useAutoSize is on and the camera is orthographic, sets its size to half the
 * screen height.
 */
using UnityEngine;

public class IgMainMenu_CameraScripts : MonoBehaviour {
	public bool useAutoSize = true;
	void Awake(){
		if(!useAutoSize) return;
		Camera cameraS = gameObject.GetComponent<Camera>();
		if(cameraS == null || !(cameraS.isOrthoGraphic)) return;
		cameraS.orthographicSize = Screen.height / 2;
	}
}
