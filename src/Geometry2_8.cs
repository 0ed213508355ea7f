/*
 * Line segments in 3D (IgLine) and 2D (IgLine2), each stored as a start point, a unit direction
 * and a length, so the end and the midpoint are derived rather than stored. The (bgn, end)
 * constructor and Set both take end minus bgn as the direction, keep its magnitude as the length,
 * then normalize it. Point and Projection share one parameter t, where 0 is the start and 1 is the
 * end.
 */
using System;
using UnityEngine;

[Serializable]
public struct IgLine
{
    [SerializeField()] public Vector3   origin;     // Bgn
    [SerializeField()] public Vector3   direction;  // Normalized
    [SerializeField()] public float     length;

    public IgLine(Vector3 origin, Vector3 direction, float length)
    {
        this.origin = origin;
        this.direction = direction;
        this.length = length;
    }
    public IgLine(Vector3 bgn, Vector3 end)
    {
        origin = bgn;
        direction = Vector3.zero;
        length = 0;
        Set(bgn, end);
    }

    public Vector3  bgn     { get { return this.origin; } }
    public Vector3  end     { get { return this.origin + this.direction * this.length; } }
    public Vector3  center  { get { return this.origin + this.direction * (this.length * 0.5f); } }

    public void     Set(Vector3 bgn, Vector3 end)
    {
        origin = bgn;
        direction = end - bgn;
        // The length must be read before Normalize, which overwrites direction with a unit vector.
        // Example: bgn (0,0,0) and end (3,4,0) give length 5 and direction (0.6,0.8,0).
        length = direction.magnitude;
        direction.Normalize();
    }
    public Vector3  Point(float t)     { return origin + direction * (length * t); }
    /// <summary>
    /// Returns the t for which Point(t) is the foot of the perpendicular from pt. It is not
    /// clamped, so values below 0 or above 1 lie beyond the ends. A zero-length segment returns 0
    /// so that it never divides by zero.
    /// </summary>
    public float    Projection(Vector3 pt)
    {
        if (length < Single.Epsilon)
            return 0;
        return Vector3.Dot(pt - bgn, direction) / length;
    }
}
[Serializable]
public struct IgLine2
{
    [SerializeField()] public Vector2   origin;     // Bgn
    [SerializeField()] public Vector2   direction;  // Normalized
    [SerializeField()] public float     length;

    public IgLine2(Vector2 origin, Vector2 direction, float length)
    {
        this.origin = origin;
        this.direction = direction;
        this.length = length;
    }
    public IgLine2(Vector2 bgn, Vector2 end)
    {
        origin = bgn;
        direction = Vector3.zero;
        length = 0;
        Set(bgn, end);
    }

    public Vector2  bgn     { get { return this.origin; } }
    public Vector2  end     { get { return this.origin + this.direction * this.length; } }
    public Vector2  center  { get { return this.origin + this.direction * (this.length * 0.5f); } }

    public void     Set(Vector2 bgn, Vector2 end)
    {
        origin = bgn;
        direction = end - bgn;
        length = direction.magnitude;
        direction.Normalize();
    }
    public Vector2  Point(float t)     { return origin + direction * (length * t); }
    public float    Projection(Vector2 pt)
    {
        if (length < Single.Epsilon)
            return 0;
        return Vector2.Dot(pt - bgn, direction) / length;
    }
    /// <summary>
    /// 2D cross product of direction with pt minus origin. It is positive when pt lies
    /// counterclockwise of the direction and zero on the line. Example: direction (1,0) and pt one
    /// unit up from origin give 1.
    /// </summary>
    public float    Cross(Vector2 pt)
    {
        return direction.x * (pt.y - origin.y) - direction.y * (pt.x - origin.x);
    }
}
