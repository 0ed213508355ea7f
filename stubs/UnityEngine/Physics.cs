// Part of the stand-in for the Unity engine: colliders and physics queries. There is no physics scene, so
// the scene-wide queries find nothing; a collider's own Raycast tests the ray against its shape.
using System;

namespace UnityEngine
{
	public sealed class Physics
	{
		public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float distance, int layerMask)
		{
			hitInfo = new RaycastHit();
			return false;
		}

		public static Collider[] OverlapSphere(Vector3 position, float radius)
		{
			return new Collider[0];
		}
	}

	public class Collider : Component
	{
		public bool enabled = true;
		public bool isTrigger;

		/// <summary>
		/// This base gives a zero-size box at the object's position, unlike Unity, whose
		/// Collider.bounds encloses the collider's shape in world space. Only the overrides below
		/// give the box or capsule a real extent.
		/// </summary>
		public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

		public bool Raycast(Ray ray, out RaycastHit hitInfo, float distance)
		{
			hitInfo = new RaycastHit();
			if (!enabled || !gameObject.activeInHierarchy)
				return false;
			float t;
			Vector3 normal;
			if (!Intersect(ray, out t, out normal) || t > distance)
				return false;
			hitInfo.point = ray.GetPoint(t);
			hitInfo.normal = normal;
			hitInfo.distance = t;
			hitInfo.collider = this;
			return true;
		}

		// Distance along the ray to the surface, from outside the shape.
		internal virtual bool Intersect(Ray ray, out float t, out Vector3 normal)
		{
			// A collider type that does not override Intersect is never hit by its own Raycast in
			// this stub, unlike Unity, which tests the ray against the actual shape of every
			// collider.
			t = 0f;
			normal = Vector3.zero;
			return false;
		}

		internal static bool Sphere(Ray ray, Vector3 c, float r, out float t, out Vector3 normal)
		{
			Vector3 oc = ray.origin - c;
			float b = Vector3.Dot(oc, ray.direction);
			float disc = b * b - (oc.sqrMagnitude - r * r);
			t = 0f;
			normal = Vector3.zero;
			if (disc < 0f)
				return false;
			t = -b - (float)Math.Sqrt(disc);
			if (t < 0f)
				return false;
			normal = (ray.GetPoint(t) - c).normalized;
			return true;
		}

		internal static float MaxAbs(float a, float b)
		{
			return Math.Max(Math.Abs(a), Math.Abs(b));
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 center;
		public Vector3 size = Vector3.one;

		public override Bounds bounds { get { return Renderer.WorldBounds(transform, new Bounds(center, size)); } }

		// Slab test in the box's own space; the ray parameter is the same in world space.
		internal override bool Intersect(Ray ray, out float t, out Vector3 normal)
		{
			Matrix4x4 m = transform.worldToLocalMatrix;
			Vector3 o = m.MultiplyPoint3x4(ray.origin);
			Vector3 d = m.MultiplyVector(ray.direction);
			Vector3 lo = center - size * 0.5f, hi = center + size * 0.5f;
			float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
			int axis = 0;
			t = 0f;
			normal = Vector3.zero;
			for (int i = 0; i < 3; i++)
			{
				if (Math.Abs(d[i]) < 1e-12f)
				{
					if (o[i] < lo[i] || o[i] > hi[i])
						return false;
					continue;
				}
				float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
				if (t1 > t2)
				{
					float s = t1;
					t1 = t2;
					t2 = s;
				}
				if (t1 > tMin)
				{
					tMin = t1;
					axis = i;
				}
				tMax = Math.Min(tMax, t2);
				if (tMin > tMax)
					return false;
			}
			if (tMin < 0f)
				return false;
			t = tMin;
			Vector3 n = Vector3.zero;
			n[axis] = d[axis] > 0f ? -1f : 1f;
			normal = transform.TransformDirection(n);
			return true;
		}
	}

	public class CapsuleCollider : Collider
	{
		public Vector3 center;
		public float radius = 0.5f;
		public float height = 2f;
		// 0, 1, 2: the local X, Y or Z axis.
		public int direction = 1;

		void WorldShape(out Vector3 a, out Vector3 b, out float r)
		{
			Vector3 s = transform.lossyScale;
			Vector3 axis = Vector3.zero;
			axis[direction] = 1f;
			float along = Math.Abs(s[direction]);
			float across = direction == 0 ? MaxAbs(s.y, s.z) : direction == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y);
			r = radius * across;
			float half = Math.Max(height * along * 0.5f - r, 0f);
			Vector3 c = transform.TransformPoint(center);
			Vector3 dir = transform.TransformDirection(axis);
			a = c - dir * half;
			b = c + dir * half;
		}

		public override Bounds bounds
		{
			get
			{
				Vector3 a, b;
				float r;
				WorldShape(out a, out b, out r);
				Bounds box = new Bounds(a, Vector3.one * r * 2f);
				box.Encapsulate(new Bounds(b, Vector3.one * r * 2f));
				return box;
			}
		}

		// The nearest of the side (a cylinder cut at the ends) and the two end spheres.
		internal override bool Intersect(Ray ray, out float t, out Vector3 normal)
		{
			Vector3 a, b;
			float r;
			WorldShape(out a, out b, out r);
			bool hit = false;
			t = float.PositiveInfinity;
			normal = Vector3.zero;
			float ts;
			Vector3 ns;
			if (Sphere(ray, a, r, out ts, out ns) && ts < t)
			{
				t = ts;
				normal = ns;
				hit = true;
			}
			if (Sphere(ray, b, r, out ts, out ns) && ts < t)
			{
				t = ts;
				normal = ns;
				hit = true;
			}
			Vector3 axis = b - a;
			float len = axis.magnitude;
			if (len > 1e-6f)
			{
				axis /= len;
				Vector3 oc = ray.origin - a;
				Vector3 dp = ray.direction - axis * Vector3.Dot(ray.direction, axis);
				Vector3 op = oc - axis * Vector3.Dot(oc, axis);
				float qa = dp.sqrMagnitude, qb = 2f * Vector3.Dot(dp, op), qc = op.sqrMagnitude - r * r;
				float disc = qb * qb - 4f * qa * qc;
				if (qa > 1e-12f && disc >= 0f)
				{
					ts = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
					float along = Vector3.Dot(ray.GetPoint(ts) - a, axis);
					if (ts >= 0f && along >= 0f && along <= len && ts < t)
					{
						t = ts;
						Vector3 p = ray.GetPoint(ts);
						normal = (p - (a + axis * along)).normalized;
						hit = true;
					}
				}
			}
			return hit;
		}
	}
}
