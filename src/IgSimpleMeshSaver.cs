/*
 * Holds a mesh's vertex, tangent, normal, triangle, UV and color arrays in serialized fields.
 * SetMesh copies them out of a mesh, and Start rebuilds a new Mesh from them and assigns it to the
 * MeshFilter.
 */
using UnityEngine;

[ExecuteInEditMode]
public class IgSimpleMeshSaver : MonoBehaviour
{
	public Mesh mesh;
	
	[HideInInspector] public Vector3[] vertices;
	[HideInInspector] public Vector4[] tangents;
	[HideInInspector] public Vector3[] normals;
	[HideInInspector] public int[] triangles;
	[HideInInspector] public Vector2[] uv;
	[HideInInspector] public Color[] colors;
	
    void Start ()
    {
		var meshFilter = GetComponent<MeshFilter>();
		if (meshFilter == null) return;
		mesh = new Mesh();
		mesh.vertices = vertices;
		mesh.tangents = tangents;
		mesh.uv = uv;
		mesh.colors = colors;
		// Triangles are set on submesh 0 only after the vertices, since their indices refer to
		// those vertices. Bounds and normals are then computed from this geometry rather than
		// taken from the stored normals array.
		mesh.SetTriangles(triangles, 0);
		mesh.RecalculateBounds();
		mesh.RecalculateNormals();
		
		meshFilter.sharedMesh = mesh;		
	}
	
	public void SetMesh(Mesh m)
	{
		mesh = m;

        vertices = mesh.vertices;
        tangents = mesh.tangents;
        normals = mesh.normals;

        triangles = mesh.triangles;
        uv = mesh.uv;
        colors = mesh.colors;
	}
}
