/*
 * Plays a sprite-sheet animation by rewriting the mesh's UVs instead of the material's texture
 * offset. Start caches the MeshFilter's original UVs. Each Update then works out the current cell
 * and rebuilds the UVs only when the cell offset or scale has changed. Without a MeshFilter, Start
 * returns early and Update does nothing.
 */
using UnityEngine;

[AddComponentMenu("IG/FX/Animated Mesh UV")]
public class IgAnimatedMeshUV : MonoBehaviour {

    public int rowNumber = 0; // Zero Indexed
    public int colNumber = 0; // Zero Indexed
    public int colCount = 4;
    public int rowCount = 4;
    public int totalCells = 4;
    public int fps = 10;

    MeshFilter meshFilter = null;
    /// <summary>
    /// Original UVs, kept unchanged as the base every frame is computed from; currentUVSet is the
    /// buffer written back to the mesh.
    /// </summary>
    private Vector2[] initialUVSet = null;
    private Vector2[] currentUVSet = null;
    private Vector2 currentOffset;
    private Vector2 currentScale;

    private void Start() {
        meshFilter = GetComponent<MeshFilter>();
        if (meshFilter == null) {
            return;
        }

        initialUVSet = meshFilter.mesh.uv;
        currentUVSet = initialUVSet.Clone() as Vector2[];
        currentOffset = new Vector2(0.0f, 0.0f);
        currentScale = new Vector2(1.0f, 1.0f);
    }

    private void Update() {
        if (meshFilter != null) {
            SetSpriteAnimation();
        }
    }

    void SetSpriteAnimation() {
        int index = (int)(Time.time * fps);
        index = index % totalCells;

        float sizeX = 1.0f / colCount;
        float sizeY = 1.0f / rowCount;
        Vector2 size = new Vector2(sizeX, sizeY);

        int uIndex = index % colCount;
        int vIndex = index / colCount;

        float offsetX = (uIndex + colNumber) * size.x;
        float offsetY = (1.0f - size.y) - (vIndex + rowNumber) * size.y;

        Vector2 offset = new Vector2(offsetX, offsetY);

        // The initial offset (0,0) and scale (1,1) never match a real cell size when either count
        // is above 1, so the first Update always writes.
        if (currentOffset != offset || currentScale != size) {
            currentOffset = offset;
            currentScale = size;
            for (var i = 0; i < initialUVSet.Length; i++) {
                // Each original UV is scaled to the cell size and then shifted. With cell size
                // 0.25 and offset (0.75, 0.75), UV (0,0) becomes (0.75, 0.75) and UV (1,1) stays
                // (1,1).
                currentUVSet[i] = Vector2.Scale(initialUVSet[i], currentScale) + currentOffset;
            }
            meshFilter.mesh.uv = currentUVSet;
        }
    }
}
