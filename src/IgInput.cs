using System;
using UnityEngine;

/// <summary>
/// Pointer input on the world (not on the GUI) turned into touch events: start, move, idle,
/// end, tap, double tap, release, and the scroll wheel. The camera pans and zooms on them,
/// the combat UI taps cells and units with them.
/// </summary>
public class IgInput : IgSingletonMonoBehaviour<IgInput>
{
	// Seconds between two taps that make a double tap.
	public static float doubleTapPeriod = 0.3f;
	// Seconds a still touch must be held to count as a long tap.
	public static float longTapPeriod = 0.8f;
	// Percent of the screen height a touch must move before it is a drag, not a tap.
	public static float moveThreshold = 1.0f;
	// Percent of the screen height between two move events.
	public static float moveDelta = 0.2f;

	public event Action<Vector2> onTouchStart;
	public event Action<Vector2> onTouchMove;
	public event Action<Vector2> onTouchIdle;
	public event Action<Vector2> onTouchEnd;
	public event Action<Vector2> onTap;
	public event Action<Vector2> onDoubleTap;
	public event Action<Vector2> onRelease;
	public event Action<float> onScroll;

	// GUI camera: a press on its colliders belongs to the GUI and starts no touch.
	public Camera activeCamera;

	IgLocker disabled = new IgLocker();

	bool touching;
	bool moved;
	Vector2 startPoint;
	Vector2 lastPoint;
	float startTime;
	float lastTapTime = -1.0f;

	public bool IsEnabled { get { return !disabled.locked; } }

	/// <summary>
	/// Enable and Disable pair up by caller: input runs while no caller holds it disabled.
	/// </summary>
	public void Enable(object locker)
	{
		disabled.Unlock(locker);
	}

	public void Disable(object locker)
	{
		disabled.Lock(locker);
		if (touching)
			EndTouch(lastPoint, false);
	}

	void Update()
	{
		if (!IsEnabled)
			return;

		float scroll = Input.GetAxis("Mouse ScrollWheel");
		if (scroll != 0.0f && onScroll != null)
			onScroll(scroll);

		Vector2 point = Input.mousePosition;
		if (!touching)
		{
			if (Input.GetMouseButtonDown(0) && !HitsGUI(point))
				StartTouch(point);
			return;
		}

		if (!Input.GetMouseButton(0))
		{
			EndTouch(point, true);
			return;
		}

		float threshold = moveThreshold * 0.01f * Screen.height;
		float delta = moveDelta * 0.01f * Screen.height;
		if (!moved && (point - startPoint).sqrMagnitude > threshold * threshold)
			moved = true;
		if (moved && (point - lastPoint).sqrMagnitude >= delta * delta)
		{
			lastPoint = point;
			if (onTouchMove != null)
				onTouchMove(point);
		}
		else if (onTouchIdle != null)
		{
			onTouchIdle(point);
		}
	}

	bool HitsGUI(Vector2 point)
	{
		if (activeCamera == null)
			return false;
		RaycastHit hit;
		return Physics.Raycast(activeCamera.ScreenPointToRay(point), out hit, float.MaxValue, activeCamera.cullingMask);
	}

	void StartTouch(Vector2 point)
	{
		touching = true;
		moved = false;
		startPoint = point;
		lastPoint = point;
		startTime = Time.realtimeSinceStartup;
		if (onTouchStart != null)
			onTouchStart(point);
	}

	// released: the finger came up (a tap may follow); otherwise input was disabled mid-touch.
	void EndTouch(Vector2 point, bool released)
	{
		touching = false;
		if (onTouchEnd != null)
			onTouchEnd(point);
		if (!released)
			return;
		// A drag ends in a release, a still touch in a tap (one handler acts on each gesture);
		// a long tap was already told through onTouchIdle.
		if (moved)
		{
			if (onRelease != null)
				onRelease(point);
			return;
		}
		float now = Time.realtimeSinceStartup;
		if (now - startTime >= longTapPeriod)
			return;
		if (lastTapTime >= 0.0f && now - lastTapTime < doubleTapPeriod)
		{
			lastTapTime = -1.0f;
			if (onDoubleTap != null)
				onDoubleTap(point);
		}
		else
		{
			lastTapTime = now;
			if (onTap != null)
				onTap(point);
		}
	}
}
