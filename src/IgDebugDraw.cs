using UnityEngine;

/// <summary>
/// Gizmo drawing in a given colour.
/// </summary>
public static class IgDebugDraw
{
	public static void Line(Vector3 from, Vector3 to, Color color)
	{
		Gizmos.color = color;
		Gizmos.DrawLine(from, to);
	}

	/// <summary>
	/// A circle about y drawn with the given number of segments.
	/// </summary>
	public static void Circle(Vector3 center, float radius, int segments, Color color)
	{
		Vector3 prev = center + new Vector3(radius, 0f, 0f);
		for (int i = 1; i <= segments; i++)
		{
			float a = 2f * Mathf.PI * i / segments;
			Vector3 next = center + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
			Line(prev, next, color);
			prev = next;
		}
	}

	/// <summary>
	/// Joins the points one after another.
	/// </summary>
	public static void PolyLine(Vector3[] points, Color color)
	{
		for (int i = 1; i < points.Length; i++)
			Line(points[i - 1], points[i], color);
	}

	/// <summary>
	/// One line for each pair of points.
	/// </summary>
	public static void Lines(Vector3[] points, Color color)
	{
		for (int i = 1; i < points.Length; i += 2)
			Line(points[i - 1], points[i], color);
	}
}
