using UnityEngine;

/// <summary>
/// Returns true once the camera may stop waiting.
/// </summary>
public delegate bool IgCameraWaitFn();
