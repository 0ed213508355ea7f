using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Camera maths. In a state, zoom runs from 0 (near) to 1 (far), and yaw and pitch are offsets
/// from -1 to 1: yaw turns by up to yawLimit degrees from the common yaw, pitch tilts by up to the
/// span between the near and far pitch.
/// </summary>
public static class IgCameraUtils
{
	// Samples of the zoom range in the height-to-zoom curve.
	const int heightSamples = 20;

	/// <summary>
	/// Camera height above its target for a zoom, with no pitch offset.
	/// </summary>
	static float HeightAtZoom(IgCamera.CommonParams common, float zoom)
	{
		float distance = Mathf.Lerp(common.nearDistance, common.farDistance, zoom);
		float pitch = Mathf.Lerp(common.nearPitch, common.farPitch, zoom);
		return distance * Mathf.Sin(pitch * Mathf.Deg2Rad);
	}

	/// <summary>
	/// A curve from the camera height above its target to the zoom that gives it. Below the
	/// nearest height it gives 0.
	/// </summary>
	public static void CalcHeightToZoom(IgCamera.CommonParams common, out AnimationCurve heightToZoom)
	{
		Keyframe[] keys = new Keyframe[heightSamples + 1];
		for (int i = 0; i <= heightSamples; ++i)
		{
			float zoom = (float)i / heightSamples;
			keys[i] = new Keyframe(HeightAtZoom(common, zoom), zoom);
		}
		// Straight lines between the samples.
		for (int i = 0; i <= heightSamples; ++i)
		{
			float slopeIn = i > 0 ? (keys[i].value - keys[i - 1].value) / (keys[i].time - keys[i - 1].time) : 0f;
			float slopeOut = i < heightSamples ? (keys[i + 1].value - keys[i].value) / (keys[i + 1].time - keys[i].time) : 0f;
			keys[i].inTangent = slopeIn;
			keys[i].outTangent = slopeOut;
		}
		heightToZoom = new AnimationCurve(keys);
	}

	public static IgCamera.State DefaultState(IgCamera.CommonParams common)
	{
		IgCamera.State state = new IgCamera.State();
		state.target = Vector3.zero;
		state.zoom = common.userZoom;
		state.yaw = 0f;
		state.pitch = 0f;
		state.zoomLimit = 0f;
		state.shift = Vector3.zero;
		return state;
	}

	/// <summary>
	/// The least height above the target the camera must keep so it stays minHeight over the
	/// ground under it and heightPrediction further out. 0 without a height map.
	/// </summary>
	public static float CalcMinHeight(IgCamera.CommonParams common, IgCamera.State state, IgHeightMap heightMap)
	{
		if (heightMap == null)
		{
			return 0f;
		}
		Vector3 position;
		Quaternion rotation;
		float fov;
		CameraPose(common, state, out position, out rotation, out fov);
		Vector3 back = rotation * Vector3.back;
		back.y = 0f;
		back.Normalize();
		float ground = Mathf.Max(heightMap.GetHeightInterpolated(position), heightMap.GetHeightInterpolated(position + back * common.heightPrediction));
		return ground + common.minHeight - state.target.y;
	}

	/// <summary>
	/// Zoom stays between its limit and 1, yaw and pitch between -1 and 1.
	/// </summary>
	public static void ClampState(ref IgCamera.State state)
	{
		state.zoom = Mathf.Clamp(state.zoom, Mathf.Clamp01(state.zoomLimit), 1f);
		state.yaw = Mathf.Clamp(state.yaw, -1f, 1f);
		state.pitch = Mathf.Clamp(state.pitch, -1f, 1f);
	}

	public static void SetupCamera(Camera camera, IgCamera.CommonParams common, IgCamera.State state)
	{
		Vector3 position;
		Quaternion rotation;
		float fov;
		CameraPose(common, state, out position, out rotation, out fov);
		camera.transform.position = position;
		camera.transform.rotation = rotation;
		camera.fieldOfView = fov;
	}

	static void CameraPose(IgCamera.CommonParams common, IgCamera.State state, out Vector3 position, out Quaternion rotation, out float fov)
	{
		float distance = Mathf.Lerp(common.nearDistance, common.farDistance, state.zoom);
		float pitch = Mathf.Lerp(common.nearPitch, common.farPitch, state.zoom) + state.pitch * (common.farPitch - common.nearPitch);
		float yaw = common.yaw + state.yaw * common.yawLimit;
		rotation = Quaternion.Euler(Mathf.Clamp(pitch, 0f, 90f), yaw, 0f);
		position = state.target + state.shift - rotation * Vector3.forward * distance;
		fov = Mathf.Lerp(common.nearFOV, common.farFOV, state.zoom);
	}

	/// <summary>
	/// The point at the target's height under a screen point, as the camera sees the state.
	/// </summary>
	internal static Vector3 ScreenToGround(IgCamera cam, IgCamera.State state, Vector2 screenPoint)
	{
		SetupCamera(cam.camera, cam.common, state);
		Ray ray = cam.camera.ScreenPointToRay(screenPoint);
		float dy = ray.direction.y;
		float t = Mathf.Abs(dy) > 1e-5f ? (state.target.y - ray.origin.y) / dy : 0f;
		return ray.origin + ray.direction * Mathf.Max(t, 0f);
	}

	/// <summary>
	/// Frames the points group by group: points within groupRadius of a group's first point join
	/// it, and the camera looks at each group's middle at the given zoom for showTime seconds.
	/// </summary>
	public static IgCameraThread ShowGroupPoints(Vector3[] points, float groupRadius = 7f, float showTime = 3f, float zoom = 0f)
	{
		List<List<Vector3>> groups = new List<List<Vector3>>();
		foreach (Vector3 p in points)
		{
			List<Vector3> group = groups.Find(g => Vector3.Distance(g[0], p) <= groupRadius);
			if (group == null)
			{
				group = new List<Vector3>();
				groups.Add(group);
			}
			group.Add(p);
		}
		List<IgCameraTask> tasks = new List<IgCameraTask>();
		foreach (List<Vector3> group in groups)
		{
			Vector3 middle = Vector3.zero;
			foreach (Vector3 p in group)
			{
				middle += p;
			}
			middle /= group.Count;
			tasks.Add(new IgCameraLookAt(middle) & new IgCameraZoom(zoom));
			tasks.Add(new IgCameraWait(showTime));
		}
		return IgCamera.Script(tasks.ToArray());
	}

	/// <summary>
	/// Whether the unit is inside the camera's focus area on screen.
	/// </summary>
	public static bool IsUnitInFocus(IgCamera cam, IgUnit unit)
	{
		Vector3 p = cam.camera.WorldToScreenPoint(unit.position);
		return p.z > 0f && cam.focus.area.Contains(p);
	}
}
