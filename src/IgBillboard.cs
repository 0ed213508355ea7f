/*
 * Each LateUpdate, including in edit mode, turns the object to face along the render camera's
 * forward direction. The direction can be flattened to horizontal with rotateY or reversed with
 * inverse. Nothing happens while there is no main camera.
 */
using System;
using UnityEngine;

[ExecuteInEditMode]
public class IgBillboard : MonoBehaviour {
    public Camera renderCamera;
    public bool rotateY = false;
    public bool inverse = false;

    void LateUpdate() {
        if (Camera.main == null) {
            return;
        }

        if (renderCamera == null) {
            // Without an assigned camera, takes the first one whose culling mask includes this
            // object's layer, and retries each frame until one is found.
            renderCamera = Array.Find(Camera.allCameras,
                (Camera c) => (c.cullingMask & (1 << gameObject.layer)) != 0);
        }

        var dir = Vector3.forward;
        if (renderCamera != null && renderCamera.enabled) {
            dir = renderCamera.transform.forward;
        }
        if (rotateY) {
            dir.y = 0;
        }

        // Flattening a straight-down view yields a zero vector, which is skipped.
        if (dir != Vector3.zero) {
            transform.forward = inverse ? -dir : dir;
        }
    }
}
