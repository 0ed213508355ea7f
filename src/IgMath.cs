using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Maths helpers. Yaw is in degrees about y, 0 along +z, as Transform.eulerAngles.y.
/// </summary>
public static class IgMath
{
	/// <summary>
	/// True when value was bigger and was taken.
	/// </summary>
	public static bool UpdateMax(ref int max, int value)
	{
		if (value <= max)
			return false;
		max = value;
		return true;
	}

	public static bool UpdateMax(ref float max, float value)
	{
		if (value <= max)
			return false;
		max = value;
		return true;
	}

	/// <summary>
	/// True when value was smaller and was taken.
	/// </summary>
	public static bool UpdateMin(ref int min, int value)
	{
		if (value >= min)
			return false;
		min = value;
		return true;
	}

	public static bool UpdateMin(ref float min, float value)
	{
		if (value >= min)
			return false;
		min = value;
		return true;
	}

	public static float DirectionToYaw(Vector3 direction)
	{
		return Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
	}

	public static Vector3 YawToDirection(float yaw)
	{
		float rad = yaw * Mathf.Deg2Rad;
		return new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));
	}

	/// <summary>
	/// Into (-180, 180].
	/// </summary>
	public static float AngleNormalize(float angle)
	{
		angle = AngleNormalize_360(angle);
		return angle > 180f ? angle - 360f : angle;
	}

	/// <summary>
	/// Into [0, 360).
	/// </summary>
	public static float AngleNormalize_360(float angle)
	{
		angle %= 360f;
		return angle < 0f ? angle + 360f : angle;
	}

	/// <summary>
	/// Into (-PI, PI].
	/// </summary>
	public static float AngleNormalizeRad(float angle)
	{
		float twoPi = 2f * Mathf.PI;
		angle %= twoPi;
		if (angle <= -Mathf.PI)
			angle += twoPi;
		else if (angle > Mathf.PI)
			angle -= twoPi;
		return angle;
	}

	/// <summary>
	/// The shortest turn from one yaw to another, in (-180, 180].
	/// </summary>
	public static float AngleDiff(float from, float to)
	{
		return AngleNormalize(to - from);
	}

	public static float Linear(float x, float x0, float x1, float y0, float y1)
	{
		return y0 + (x - x0) * (y1 - y0) / (x1 - x0);
	}

	/// <summary>
	/// As Linear, x held to [x0, x1].
	/// </summary>
	public static float LinearClamp(float x, float x0, float x1, float y0, float y1)
	{
		float t = Mathf.Clamp01((x - x0) / (x1 - x0));
		return y0 + t * (y1 - y0);
	}

	/// <summary>
	/// Index of a random item.
	/// </summary>
	public static int RandomItem<T>(T[] items)
	{
		return UnityEngine.Random.Range(0, items.Length);
	}

	/// <summary>
	/// Index of a random item, each as likely as its weight.
	/// </summary>
	public static int RandomItem<T>(T[] items, Func<T, float> weight)
	{
		float[] weights = new float[items.Length];
		for (int i = 0; i < items.Length; i++)
			weights[i] = weight(items[i]);
		return RandomWeighted(weights);
	}

	/// <summary>
	/// Index of a random weight, each as likely as its value.
	/// </summary>
	public static int RandomItem(IList<int> weights)
	{
		float[] w = new float[weights.Count];
		for (int i = 0; i < w.Length; i++)
			w[i] = weights[i];
		return RandomWeighted(w);
	}

	static int RandomWeighted(float[] weights)
	{
		float total = 0f;
		foreach (float w in weights)
			total += w;
		// With no weight at all every item is as likely.
		if (total <= 0f)
			return UnityEngine.Random.Range(0, weights.Length);
		float r = UnityEngine.Random.Range(0f, total);
		for (int i = 0; i < weights.Length; i++)
		{
			if (weights[i] <= 0f)
				continue;
			if (r < weights[i])
				return i;
			r -= weights[i];
		}
		for (int i = weights.Length - 1; i >= 0; i--)
			if (weights[i] > 0f)
				return i;
		return 0;
	}

	/// <summary>
	/// A random int in [min, max) other than except, when there is another.
	/// </summary>
	public static int RandomExcept(int min, int max, int except)
	{
		if (max - min <= 1 || except < min || except >= max)
			return UnityEngine.Random.Range(min, max);
		int r = UnityEngine.Random.Range(min, max - 1);
		return r >= except ? r + 1 : r;
	}

	/// <summary>
	/// Moves the point onto the rectangle; true if it was outside.
	/// </summary>
	public static bool TruncByRect(ref Vector2 pt, Rect rect)
	{
		Vector2 p = new Vector2(Mathf.Clamp(pt.x, rect.xMin, rect.xMax), Mathf.Clamp(pt.y, rect.yMin, rect.yMax));
		bool moved = p.x != pt.x || p.y != pt.y;
		pt = p;
		return moved;
	}

	/// <summary>
	/// Rounds to the nearest multiple of step.
	/// </summary>
	public static int RoundInt(float value, int step)
	{
		return Mathf.RoundToInt(value / step) * step;
	}

	public static Quaternion Normalized(Quaternion q)
	{
		float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
		if (m == 0f)
			return Quaternion.identity;
		return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
	}

	/// <summary>
	/// Distance from pt to the ray from origin through target.
	/// </summary>
	public static float DistanceToRay(Vector2 origin, Vector2 target, Vector2 pt)
	{
		Vector2 dir = target - origin;
		Vector2 v = pt - origin;
		float len = dir.sqrMagnitude;
		float t = len > 0f ? Mathf.Max(0f, (v.x * dir.x + v.y * dir.y) / len) : 0f;
		return (v - dir * t).magnitude;
	}

	public static int Sign(float value)
	{
		return value > 0f ? 1 : (value < 0f ? -1 : 0);
	}

	/// <summary>
	/// True when the vectors are no farther apart than threshold.
	/// </summary>
	public static bool CompareVectors(Vector2 a, Vector2 b, float threshold)
	{
		return (a - b).sqrMagnitude <= threshold * threshold;
	}
}
