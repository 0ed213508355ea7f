using UnityEngine;

/// <summary>
/// Returns true while the camera should keep waiting.
/// </summary>
public delegate bool IgCameraWaitFn();
