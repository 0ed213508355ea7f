/*
 * Sets the attached camera's orthographic size to the GUI manager's Scale, but only when
 * useScaleOrtho is on and that manager exists. Start runs once and finds the camera, and
 * UpdateState calls Start itself if Start has not run yet.
 */
using UnityEngine;

[ExecuteInEditMode]
public class IgCameraOptions : MonoBehaviour
{
    private Camera cam;
    public bool useScaleOrtho = true;

    private bool wasStarted;

    private void Start()
    {
        if (wasStarted)
        {
            return;
        }
        wasStarted = true;
        FindCamera();

        if (cam == null) { return; }
        UpdateState();
    }

    private void FindCamera()
    {
        Util.SetActiveSafe(gameObject, true);
        cam = gameObject.GetComponent<Camera>();
    }
  
    public void UpdateState()
    {
        if (!wasStarted) Start();

        if (cam == null) return;

        if (useScaleOrtho && IgSingletonMonoBehaviour<IgGUIManager>.isInstantiated)
            cam.orthographicSize = IgSingletonMonoBehaviour<IgGUIManager>.instance.Scale;
    }
}
