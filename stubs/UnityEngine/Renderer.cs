// Part of the stand-in for the Unity engine: renderers, meshes and mesh filters. Nothing is drawn;
// they keep what is set on them, and bounds come from the mesh.
using System;

namespace UnityEngine
{
	public class Renderer : Component
	{
		Material[] shared = new Material[0];
		bool instanced;

		public bool enabled = true;
		public bool castShadows = true;
		public bool receiveShadows = true;

		public bool isVisible { get { return false; } }

		// Arrays are handed out and taken in as copies, as the engine does; null becomes empty.
		internal static T[] Copy<T>(T[] a)
		{
			return a != null ? (T[])a.Clone() : new T[0];
		}

		public Material sharedMaterial
		{
			get { return shared.Length > 0 ? shared[0] : null; }
			set
			{
				if (shared.Length == 0)
					shared = new Material[1];
				shared[0] = value;
				instanced = false;
			}
		}

		public Material[] sharedMaterials
		{
			get { return Copy(shared); }
			set
			{
				shared = Copy(value);
				instanced = false;
			}
		}

		// The first use gives this renderer its own copies of the shared materials, as the engine does.
		public Material[] materials
		{
			get
			{
				if (!instanced)
				{
					for (int i = 0; i < shared.Length; i++)
					{
						if (shared[i] != null)
						{
							Material copy = new Material(shared[i]);
							copy.name = shared[i].name + " (Instance)";
							shared[i] = copy;
						}
					}
					instanced = true;
				}
				return Copy(shared);
			}
			set { sharedMaterials = value; instanced = true; }
		}

		public Material material
		{
			get
			{
				Material[] m = materials;
				return m.Length > 0 ? m[0] : null;
			}
			set { sharedMaterial = value; instanced = true; }
		}

		// A clone shares the materials as its shared ones, not as its own copies.
		internal override void Cloned()
		{
			instanced = false;
		}

		// The mesh's box in world space, or an empty box at the position.
		public virtual Bounds bounds
		{
			get
			{
				MeshFilter filter = GetComponent<MeshFilter>();
				Mesh mesh = filter != null ? filter.sharedMesh : null;
				if (mesh == null)
					return new Bounds(transform.position, Vector3.zero);
				return WorldBounds(transform, mesh.bounds);
			}
		}

		internal static Bounds WorldBounds(Transform t, Bounds local)
		{
			Vector3 lo = local.min, hi = local.max;
			Bounds b = new Bounds(t.TransformPoint(lo), Vector3.zero);
			for (int i = 1; i < 8; i++)
				b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
			return b;
		}
	}

	public class MeshRenderer : Renderer
	{
	}

	public class SkinnedMeshRenderer : Renderer
	{
	}

	public class MeshFilter : Component
	{
		Mesh shared;
		bool instanced;

		public Mesh sharedMesh
		{
			get { return shared; }
			set
			{
				shared = value;
				instanced = false;
			}
		}

		internal override void Cloned()
		{
			instanced = false;
		}

		// The first use gives this filter its own copy of the shared mesh, as the engine does.
		public Mesh mesh
		{
			get
			{
				if (!instanced && shared != null)
				{
					Mesh copy = (Mesh)Instantiate(shared);
					copy.name = shared.name + " Instance";
					shared = copy;
					instanced = true;
				}
				return shared;
			}
			set
			{
				shared = value;
				instanced = true;
			}
		}
	}

	public class Mesh : Object
	{
		Vector3[] vertexArray = new Vector3[0];
		Vector3[] normalArray = new Vector3[0];
		Vector4[] tangentArray = new Vector4[0];
		Vector2[] uvArray = new Vector2[0];
		Vector2[] uv1Array = new Vector2[0];
		Color[] colorArray = new Color[0];
		int[] triangleArray = new int[0];

		public Bounds bounds { get; set; }

		// Arrays are handed out and taken in as copies, as the engine does.
		public Vector3[] vertices
		{
			get { return Renderer.Copy(vertexArray); }
			set
			{
				vertexArray = Renderer.Copy(value);
				RecalculateBounds();
			}
		}

		public Vector3[] normals
		{
			get { return Renderer.Copy(normalArray); }
			set { normalArray = Renderer.Copy(value); }
		}

		public Vector4[] tangents
		{
			get { return Renderer.Copy(tangentArray); }
			set { tangentArray = Renderer.Copy(value); }
		}

		public Vector2[] uv
		{
			get { return Renderer.Copy(uvArray); }
			set { uvArray = Renderer.Copy(value); }
		}

		public Vector2[] uv1
		{
			get { return Renderer.Copy(uv1Array); }
			set { uv1Array = Renderer.Copy(value); }
		}

		public Color[] colors
		{
			get { return Renderer.Copy(colorArray); }
			set { colorArray = Renderer.Copy(value); }
		}

		public int[] triangles
		{
			get { return Renderer.Copy(triangleArray); }
			set { triangleArray = Renderer.Copy(value); }
		}

		public int vertexCount { get { return vertexArray.Length; } }

		public void SetTriangles(int[] triangles, int submesh)
		{
			this.triangles = triangles;
		}

		public void Clear()
		{
			vertexArray = new Vector3[0];
			normalArray = new Vector3[0];
			tangentArray = new Vector4[0];
			uvArray = new Vector2[0];
			uv1Array = new Vector2[0];
			colorArray = new Color[0];
			triangleArray = new int[0];
			bounds = new Bounds();
		}

		public void RecalculateBounds()
		{
			if (vertexArray.Length == 0)
			{
				bounds = new Bounds();
				return;
			}
			Bounds b = new Bounds(vertexArray[0], Vector3.zero);
			for (int i = 1; i < vertexArray.Length; i++)
				b.Encapsulate(vertexArray[i]);
			bounds = b;
		}

		// Face normals of the triangles, summed at each vertex.
		public void RecalculateNormals()
		{
			Vector3[] n = new Vector3[vertexArray.Length];
			for (int i = 0; i + 2 < triangleArray.Length; i += 3)
			{
				int a = triangleArray[i], b = triangleArray[i + 1], c = triangleArray[i + 2];
				Vector3 face = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
				n[a] += face;
				n[b] += face;
				n[c] += face;
			}
			for (int i = 0; i < n.Length; i++)
				n[i] = n[i].normalized;
			normalArray = n;
		}
	}
}
