using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The convex hull of the points added, on the ground plane (x, z). Camera bounds and tutorial
/// zones use it.
/// </summary>
[System.Serializable]
public class IgConvexPolygon
{
	/// <summary>
	/// Hull corners, counter-clockwise.
	/// </summary>
	[SerializeField]
	[HideInInspector]
	Vector2[] hull = new Vector2[0];

	public IgConvexPolygon()
	{
	}

	/// <summary>
	/// The hull grows to take in the points.
	/// </summary>
	public void Add(Vector3[] points)
	{
		List<Vector2> all = new List<Vector2>(hull);
		foreach (Vector3 p in points)
		{
			all.Add(IgUtils.To2D(p));
		}
		hull = ConvexHull(all);
	}

	/// <summary>
	/// Inside or on the edge. An empty polygon holds no point.
	/// </summary>
	public bool IsPointInside(Vector2 point)
	{
		if (hull.Length < 3)
		{
			return false;
		}
		for (int i = 0; i < hull.Length; ++i)
		{
			if (Cross(hull[i], hull[(i + 1) % hull.Length], point) < 0f)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// True when the point lies outside; shift is then the nearest point of the polygon, otherwise
	/// the point itself. An empty polygon has no outside.
	/// </summary>
	public bool IsPointOutside(Vector2 point, out Vector2 shift)
	{
		shift = point;
		if (hull.Length == 0 || IsPointInside(point))
		{
			return false;
		}
		if (hull.Length == 1)
		{
			shift = hull[0];
			return true;
		}
		float best = float.MaxValue;
		for (int i = 0; i < hull.Length; ++i)
		{
			Vector2 near = NearestOnSegment(hull[i], hull[(i + 1) % hull.Length], point);
			float d = (near - point).sqrMagnitude;
			if (d < best)
			{
				best = d;
				shift = near;
			}
		}
		return true;
	}

	static float Cross(Vector2 o, Vector2 a, Vector2 b)
	{
		return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
	}

	static Vector2 NearestOnSegment(Vector2 a, Vector2 b, Vector2 p)
	{
		Vector2 ab = b - a;
		float len = ab.sqrMagnitude;
		float t = len > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / len) : 0f;
		return a + ab * t;
	}

	/// <summary>
	/// Monotone chain; points on an edge are dropped.
	/// </summary>
	static Vector2[] ConvexHull(List<Vector2> points)
	{
		points.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
		if (points.Count < 3)
		{
			return points.ToArray();
		}
		Vector2[] h = new Vector2[points.Count * 2];
		int k = 0;
		for (int i = 0; i < points.Count; ++i)
		{
			while (k >= 2 && Cross(h[k - 2], h[k - 1], points[i]) <= 0f)
			{
				--k;
			}
			h[k++] = points[i];
		}
		for (int i = points.Count - 2, lower = k + 1; i >= 0; --i)
		{
			while (k >= lower && Cross(h[k - 2], h[k - 1], points[i]) <= 0f)
			{
				--k;
			}
			h[k++] = points[i];
		}
		System.Array.Resize(ref h, k - 1);
		return h;
	}
}
