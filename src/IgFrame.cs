/*
 * Builds a nine-slice frame mesh: a 4×4 vertex grid whose outer rows and columns keep fixed corner
 * sizes while the middle band stretches to fill size. Init lazily creates or reuses the shared
 * mesh, since the size setter and SetColor may run before Start. InitMesh fills vertices, UVs from
 * the material's _MainTex, and vertex colors. Later size or color changes rewrite only vertices or
 * colors.
 */
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof(MeshRenderer), typeof(MeshFilter))]
[AddComponentMenu("EZ GUI/Controls/Frame")]
public class IgFrame : MonoBehaviour {

	public enum AnhcorMethod { UPPER_LEFT = 0, UPPER_RIGHT, BOTTOM_LEFT, BOTTOM_RIGHT, BOTTOM_CENTER, UPPER_CENTER, MIDDLE_LEFT, MIDDLE_RIGHT, MIDDLE_CENTER };
	public AnhcorMethod anchor = AnhcorMethod.BOTTOM_LEFT;
	[SerializeField] int leftCornerSize;
	[SerializeField] int rightCornerSize;
	[SerializeField] int topCornerSize;
	[SerializeField] int bottomCornerSize;
	[SerializeField] Vector2 actualSize;
	[SerializeField] Color color = Color.white;
	public Vector3 offset;

	static readonly int gridDim = 4;
	static readonly int verticesNum = gridDim * gridDim;
	/// <summary>
	/// Two triangles per cell of the 3×3 grid, with vertex index gy*4+gx; the first cell uses
	/// vertices 0, 1, 4 and 5.
	/// </summary>
	static readonly int[] faces = new int[] {
		0, 4, 5,   0, 5, 1,   1, 5, 6,   1, 6, 2,    2, 6, 7, 2, 7, 3,
		4, 8, 9,   4, 9, 5,   5, 9, 10,  5, 10, 6,   6, 10, 11, 6, 11, 7,
		8, 12, 13, 8, 13, 9,  9, 13, 14, 9, 14, 10,  10, 14, 15, 10, 15, 11
	};

	private MeshFilter meshFilter;
	private Mesh mesh;

	public Vector2 size {
		get {
			return actualSize;
		}
		set {
			Init();
			actualSize = value;
			UpdateVertices();
		}
	}
	
	void Start() {
		Init();
	}
	
	void Init() {
		if (!mesh) {
			InitMesh();
		}
	}
	
	void InitMesh() {
		meshFilter = gameObject.GetComponent<MeshFilter>();
		if (meshFilter == null) {
			meshFilter = gameObject.AddComponent<MeshFilter>();
		}
		if (!meshFilter.sharedMesh) {
			meshFilter.sharedMesh = new Mesh();
		}
		mesh = meshFilter.sharedMesh;
		
		mesh.vertices = new Vector3[verticesNum];
		mesh.uv = new Vector2[verticesNum];
		mesh.triangles = faces;
		mesh.colors = new Color[verticesNum];
		UpdateVertices();
		MeshRenderer r = gameObject.GetComponent<MeshRenderer>();
		if (r != null && r.sharedMaterial != null) {
			UpdateUVs(r.sharedMaterial.GetTexture("_MainTex"));
		}
		UpdateColors(color);
	}
	
	void UpdateVertices() {
		float ya = 0;
		float yd = 0;
		float xa = 0;
		float xd = 0;
		// yd and ya are signs for the x and y coordinates: -1 mirrors the grid left of or below
		// the origin for RIGHT and UPPER anchors. xa and xd subtract the corner plus half the
		// middle span to center horizontally and vertically. With width 100, sl 10 and sr 20,
		// centering gives x columns -45, -35, 35, 55.
		switch (anchor) {
		case AnhcorMethod.BOTTOM_LEFT:
			ya = 1;
			yd = 1;
			break;
		case AnhcorMethod.BOTTOM_RIGHT:
			ya = 1;
			yd = -1;
			break;
		case AnhcorMethod.UPPER_LEFT:
			ya = -1;
			yd = 1;
			break;
		case AnhcorMethod.UPPER_RIGHT:
			ya = -1;
			yd = -1;
			break;
		case AnhcorMethod.BOTTOM_CENTER:
			ya = 1;
			yd = 1;
			xa = 1;
			break;
		case AnhcorMethod.UPPER_CENTER:
			ya = -1;
			yd = 1;
			xa = 1;
			break;
		case AnhcorMethod.MIDDLE_CENTER:
			ya = 1;
			yd = 1;
			xa = 1;
			xd = 1;
			break;
		case AnhcorMethod.MIDDLE_LEFT:
			ya = 1;
			yd = 1;
			xd = 1;
			break;
		case AnhcorMethod.MIDDLE_RIGHT:
			ya = 1;
			yd = -1;
			xd = 1;
			break;
		default:
			throw new System.ArgumentException();
		}
		float width = size.x;
		float height = size.y;

		float sl = leftCornerSize;
		float sr = rightCornerSize;
		float su = topCornerSize;
		float sb = bottomCornerSize;

		// The middle never goes negative. Width 20 with corners 10 and 20 gives xc 0, so the frame
		// spans 30 instead of squeezing the corners.
		float xc = Mathf.Max(width - sl - sr, 0);
		float yc = Mathf.Max(height - su - sb, 0);
		
		float[] x = { 0, sl, sl + xc, sl + xc + sr };
		float[] y = { 0,  sb, sb + yc, sb + yc + su};
		
		// Unity's mesh.vertices returns a copy, so the edited array must be assigned back.
		Vector3[] vertices = mesh.vertices;
		int i = 0;
		for (int gy = 0; gy < gridDim; ++gy) {
			for (int gx = 0; gx < gridDim; ++gx) {
				vertices[i++] = offset + new Vector3(-(sl + xc / 2) * xa + x[gx] * yd, -(sb + yc / 2) * xd + y[gy] * ya, 0);
			}
		}
		mesh.vertices = vertices;
		mesh.RecalculateBounds();
	}
	
	void UpdateUVs(Texture texture) {
		if (texture == null || texture.width == 0 || texture.height == 0) {
			return;
		}
		
		float w = texture.width;
		float h = texture.height;
		// Corner sizes count as texels here: a 64-pixel-wide texture with a left corner of 16 puts
		// the second UV column at 0.25.
		float[] x = { 0, leftCornerSize / w, 1 - rightCornerSize / w, 1 };
		// Bottom size sets the second UV row and top sets the third, matching the vertex rows.
		float[] y = { 0, bottomCornerSize / h, 1 - topCornerSize / h, 1 };
		
		Vector2[] uv = mesh.uv;
		int i = 0;
		for (int gy = 0; gy < gridDim; ++gy) {
			for (int gx = 0; gx < gridDim; ++gx) {
				uv[i++] = new Vector2(x[gx], y[gy]);
			}
		}
		mesh.uv = uv;
	}
	
	void UpdateColors(Color c) {
		Color[] colors = mesh.colors;
		IgUtils.ArrayFill(ref colors, c);
		mesh.colors = colors;
	}
	
	public void SetColor(Color c) {
		Init();
		color = c;
		UpdateColors(color);
	}
}
