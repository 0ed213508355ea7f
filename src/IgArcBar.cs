using UnityEngine;
/// <summary>
/// Left half of a disc drawn as a quad, with a wedge on top that sweeps from angle 0 at
/// bottom-centre clockwise to 180 at the top.
/// </summary>
public class IgArcBar : MonoBehaviour {
	public float width = 128f;
	public float height = 128f;
	public float angle0 = 0;
	public float angle1;
	public Rect barUV = new Rect(0, 0, 1, 1);
	public Rect backUV = new Rect(0, 0, 1,1);

	private Mesh mesh;
	private MeshFilter meshFilter;
	private MeshRenderer meshRenderer;

	private bool update;

	private Color _color = Color.white;
	/// <summary>
	/// A changed value marks the mesh for rebuild in the next Update. Setting the same value does
	/// nothing.
	/// </summary>
	public Color color { get { return _color; } set { if (_color != value) { _color = value; update = true; } } }
	
	private float _value = 0;
	public float value { get { return _value; } set { if (_value != value) { _value = value; update = true; } } }
	
	void Start() {
		if (mesh == null)
			InitMesh();
		update = true;
	}
	
	public void Update() {
		if (mesh == null)
			InitMesh();
		
		if (update) {
			update = false;
			UpdateMesh(_value, new Vector2(width, height) * 0.5f, _color);
		}
	}
	
	private void InitMesh() {
		meshFilter = gameObject.GetComponent<MeshFilter>();
		if (meshFilter == null)
			meshFilter = gameObject.AddComponent<MeshFilter>();

		meshRenderer = gameObject.GetComponent<MeshRenderer>();
		if (meshRenderer == null) 
			meshRenderer = gameObject.AddComponent<MeshRenderer>();

		// Reuses an existing sharedMesh, so any object sharing that mesh is rebuilt too.
		if (!meshFilter.sharedMesh) 
			meshFilter.sharedMesh = new Mesh();
		
		mesh = meshFilter.sharedMesh;
		
		update = true;
	}
	
	private void UpdateMesh(float value, Vector2 hSz, Color color) {
		// value 0..1 maps to angle0..angle1, then is clamped to 0..180 because CreateMesh only
		// covers a half circle.
		float _angle = Mathf.Clamp(IgMath.LinearClamp(value, 0, 1, angle0, angle1), 0, 180);
		Vector3[] verts = null;
		Vector2[] uvs = null;
		int[] faces = null;
		Color[] colors = null;
		
		CreateMesh(_angle, hSz, color, barUV, backUV, ref verts, ref uvs, ref faces, ref colors);
		
		mesh.Clear();
		mesh.vertices = verts;
		mesh.uv = uvs;
		mesh.triangles = faces;
		mesh.colors = colors;
	}
	
	/// <summary>
	/// The wedge is split into 45-degree sections so every edge ends on the quad border. Within a
	/// section, tan gives the distance along that edge. At 30 degrees, t ≈ 0.577, so the tip sits
	/// 0.577*hSz.x left of centre on the bottom edge.
	/// </summary>
	public static void CreateMesh(float angle, Vector2 hSz, Color color, Rect barUV, Rect backUV, ref Vector3[] verts, ref Vector2[] uvs, ref int[] faces, ref Color[] colors) {
		Vector3[] barVerts;
		Vector2[] barUVs;
		int[] barFaces;
		
		// Each added section closes a triangle fan around vertex 0 at the centre, giving 1 to 4
		// triangles.
		if (angle <= 45) {
			float t = Mathf.Tan(angle * Mathf.Deg2Rad);
			barVerts = new Vector3[] {
				new Vector3(0, 0, 0),
				new Vector3(0, -hSz.y, 0),
				new Vector3(-t * hSz.x, -hSz.y, 0)
			};

			// Bar UVs use only the left half of barUV, the same way the vertices use the left half
			// of the quad.
			barUVs = new Vector2[] {
				new Vector2(barUV.center.x, barUV.center.y),
				new Vector2(barUV.center.x, barUV.yMin),
				new Vector2(barUV.center.x - t * barUV.width * 0.5f, barUV.yMin)
			};

			barFaces = new int[] { 0, 1, 2 };
		} else if (angle <= 90) {
			float t = Mathf.Tan((90 - angle) * Mathf.Deg2Rad);
			barVerts = new Vector3[] {
				new Vector3(0, 0, 0),
				new Vector3(0, -hSz.y, 0),
				new Vector3(-hSz.x, -hSz.y, 0),
				new Vector3(-hSz.x, -t * hSz.y, 0)
			};

			barUVs = new Vector2[] {
				new Vector2(barUV.center.x, barUV.center.y),
				new Vector2(barUV.center.x, barUV.yMin),
				new Vector2(barUV.xMin, barUV.yMin),
				new Vector2(barUV.xMin, barUV.center.y - t * barUV.height * 0.5f)
			};
			
			barFaces = new int[] { 0, 1, 2, 0, 2, 3 };
		} else if (angle <= 135) {
			float t = Mathf.Tan((angle - 90) * Mathf.Deg2Rad);
			barVerts = new Vector3[] {
				new Vector3(0, 0, 0),
				new Vector3(0, -hSz.y, 0),
				new Vector3(-hSz.x, -hSz.y, 0),
				new Vector3(-hSz.x, 0, 0),
				new Vector3(-hSz.x, t * hSz.y, 0)
			};
			
			barUVs = new Vector2[] {
				new Vector2(barUV.center.x, barUV.center.y),
				new Vector2(barUV.center.x, barUV.yMin),
				new Vector2(barUV.xMin, barUV.yMin),
				new Vector2(barUV.xMin, barUV.center.y),
				new Vector2(barUV.xMin, barUV.center.y + t * barUV.height * 0.5f)
			};
			
			barFaces = new int[] { 0, 1, 2, 0, 2, 3, 0, 3, 4 };
		} else {
			float t = Mathf.Tan((180 - angle) * Mathf.Deg2Rad);
			barVerts = new Vector3[] {
				new Vector3(0, 0, 0),
				new Vector3(0, -hSz.y, 0),
				new Vector3(-hSz.x, -hSz.y, 0),
				new Vector3(-hSz.x, 0, 0),
				new Vector3(-hSz.x, hSz.y, 0),
				new Vector3(-t * hSz.x, hSz.y, 0)
			};
			
			barUVs = new Vector2[] {
				new Vector2(barUV.center.x, barUV.center.y),
				new Vector2(barUV.center.x, barUV.yMin),
				new Vector2(barUV.xMin, barUV.yMin),
				new Vector2(barUV.xMin, barUV.center.y),
				new Vector2(barUV.xMin, barUV.yMax),
				new Vector2(barUV.center.x - t * barUV.width * 0.5f, barUV.yMax)
			};
			
			barFaces = new int[] { 0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 5 };
		}
		
		// fetch current vert count, so we can offset indices properly when adding next faces
		int vertOffs = verts != null ? verts.Length : 0;
		
		// Add back vertices - all at once
		IgUtils.ArrayAppend(ref verts, 
		                    new Vector3(-hSz.x, -hSz.y, 0f), // LB
		                    new Vector3(-hSz.x, hSz.y, 0f),  // LT 
		                    new Vector3(0, hSz.y, 0f),       // RT 
		                    new Vector3(0f, -hSz.y, 0f));    // RB 
		
		// Calculate UVs for colored rectangle
		IgUtils.ArrayAppend(ref uvs, 
		                    new Vector2(backUV.xMin, backUV.yMin),
		                    new Vector2(backUV.xMin, backUV.yMax),
		                    new Vector2(backUV.center.x, backUV.yMax),
		                    new Vector2(backUV.center.x, backUV.yMin));
		
		// Add colors of white for back part
		IgUtils.ArrayAppend(ref colors, Color.white, Color.white, Color.white, Color.white);
		
		// Finally, add faces for the colored rectangle back part
		AddFaces(ref faces, vertOffs, new int[] { 0, 1, 2, 0, 2, 3 });

		// Add vertices for next colored mesh part - we'll have to manually paint vetices
		// which will require each vertex to have vert.color set to colored part's color
		// as everything will be wraped with one color cap
		vertOffs = verts != null ? verts.Length : 0;
		// Arrays are passed by ref and appended to. The back quad is written before the bar, so
		// the bar draws over it.
		IgUtils.ArrayAppend(ref verts, barVerts);
		
		// Calculate UVs for next part of color barring - it will be wraped 
		// with certain colors
		IgUtils.ArrayAppend(ref uvs, barUVs);
		
		// Add colors - grow array by previous index and then fill it from index to index + barVerts.Length
		IgUtils.ArrayGrow(ref colors, vertOffs + barVerts.Length);
		// The bar takes the tint colour while the back stays white. ArrayGrow first pads colors to
		// the vertex count.
		IgUtils.ArrayFill(colors, vertOffs, barVerts.Length, color);
		
		// Finally, add faces for the colored barring part
		AddFaces(ref faces, vertOffs, barFaces);
	}
	
	/// <summary>
	/// Adds offset to each new index so it points at vertices appended after the existing ones.
	/// </summary>
	private static void AddFaces(ref int[] faces, int offset, int[] newFaces) {
		int faceCount = faces != null ? faces.Length : 0;
		IgUtils.ArrayGrow(ref faces, faceCount + newFaces.Length);
		
		for (int i = 0; i < newFaces.Length; ++i)
			faces[i + faceCount] = newFaces[i] + offset;
	}
}
