/*
 * Shows a save indicator panel through its own camera whenever IgPrefs raises OnSave, and keeps it
 * alive across scene loads. The camera stays off when idle. The cursor clock is shown for the
 * duration, and the shown flag ignores saves that arrive while the indicator is already running.
 */
using System.Collections;
using UnityEngine;

public class IgSaveIndicator: IgSingletonMonoBehaviour<IgSaveIndicator> {
    bool wasStarted;
    UIPanel panel;
    Camera localCamera;

    bool shown;

    public override bool Awake() {
        if (!base.Awake()) return false;
        Util.DontDestroyOnLoad(gameObject);
        return true;
    }

    void Start() {
        // Subscribes to OnSave only once, even if Start runs again.
        if (wasStarted) return;
        wasStarted = true;
        panel = GetComponentInChildren<UIPanel>();
        localCamera = GetComponentInChildren<Camera>();

        localCamera.enabled = false;

        IgPrefs.OnSave += OnShow;
    }

    public override void OnDestroy() {
        if (IgSingletonMonoBehaviourAuto<IgPrefs>.isInstantiated) {
            IgPrefs.OnSave -= OnShow;
        }
        base.OnDestroy();
    }

    void OnShow() {
        // Ignores saves while a display runs, and before Start has found the panel and camera.
        if (shown) return;
        if (panel == null) return;
        if (localCamera == null) return;
        shown = true;

        IgSingletonMonoBehaviourAuto<IgCursorManager>.i.ClockShow(this);

        StartCoroutine(Show());
    }

    /// <summary>
    /// Keeps the panel in for 1 s, then waits until dismissing has deactivated its GameObject
    /// before hiding the clock, clearing the flag and turning the camera off.
    /// </summary>
    IEnumerator Show() {
        const float fadeTime = 1.0f;

        localCamera.enabled = true;

        var endTime = Time.time + fadeTime;
        panel.BringIn();

        while (Time.time < endTime) {
            yield return null;
        }

        panel.Dismiss();

        while (panel.gameObject.IsActiveSafe()) {
            yield return null;
        }

        IgSingletonMonoBehaviourAuto<IgCursorManager>.i.ClockHide(this);

        shown = false;
        localCamera.enabled = false;
    }
}
