/*
 * Keeps a sparse set of square cells on the XZ plane, plus fences between pairs of cells, in one
 * scene component. A world position maps to a row and column by flooring z and x divided by
 * cellSize. The row and column are packed into an integer id, and a dictionary from id to array
 * index makes lookups fast. That dictionary is rebuilt whenever it is null, and after every cell
 * removal, because removal shifts array indices. Fences store their two cell ids in ascending
 * order, and disabled fences are kept as a list of fence indices. Init must run before cells or
 * fences are added, and Shutdown clears everything again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


[SaveGameSerialize]
public class IgGrid : IgSingletonMonoBehaviour<IgGrid> {
    /// <summary>
    /// Holds only the cells that were added, in insertion order, so an array index is not the cell
    /// id. Indices held by callers become stale after RemoveCellByIndex.
    /// </summary>
    [DoNotSerialize] [SerializeField] Cell[] cells;
    /// <summary>
    /// Maps a packed cell id to its position in cells. When it is null, FindCellIndexById rebuilds
    /// it before the lookup.
    /// </summary>
    [DoNotSerialize] private Dictionary<int, int> cellCoordToIndexMap;

    [DoNotSerialize] public float cellSize = 0.0f;

    [DoNotSerialize] [SerializeField] Fence[] fences;
    /// <summary>
    /// Indices into fences that are switched off. A fence whose index is absent from this list
    /// counts as enabled, and RemoveFence renumbers the entries when fences shift.
    /// </summary>
    [SerializeField] [Serialize] int[] disabledFences;

    /// <summary>
    /// Created on first DrawGrid and reused afterwards, then destroyed in OnDestroy.
    /// </summary>
    [DoNotSerialize] Material drawGridMaterial = null;

    //! данные необходимые для расчета нормального пересечения препятствийня
    public IgGridCorners gridCorners;
    public IgZone blockLootZone;

    [DoNotSerialize]
    static public bool disableGizmos = false;

    [DoNotSerialize]
    public int cellCount { get { return (cells != null) ? cells.Length : 0; } }
    [DoNotSerialize]
    public int fenceCount { get { return (fences != null) ? fences.Length : 0; } }


    // inits grid if it has not been built yet
    public void Init(float newCellSize) {
        // Runs every time it is called and replaces any existing cells, fences and disabled
        // entries with empty arrays. The map is created here so that AddCellAt can write into it
        // straight away.
        cells = new Cell[0];
        fences = new Fence[0];
        cellCoordToIndexMap = new Dictionary<int, int>();
        disabledFences = new int[0];

        cellSize = newCellSize;
    }

    // grid cell access
    public Cell this[int i] {
        // Takes an array index, not a cell id, and does no range check, unlike SetCellType and
        // SetCellHeight.
        get { return cells[i]; }
    }

    public Cell getCell(IgCoord coord) {
        int index = FindCellIndexById(coord.id);

        // Returns null when no cell has been added at that coordinate.
        return index == -1 ? null : this.cells[index];
    }

    public bool IsValidCellId(int i) {
        return (i >= 0) && (i < cellCount);
    }

    public void SetCellType(int index, Cell.Type type) {
		// An out-of-range index or an uninitialised grid is ignored without error.
		if (cells == null || index < 0 || index >= cells.Length) return;
        cells[index].type = type;
    }

    public void SetCellHeight(int index, float height) {
		if (cells == null || index < 0 || index >= cells.Length) return;
        cells[index].height = height;
    }

    /// <summary>
    /// The row comes from z and the column from x. Flooring sends negative positions to negative
    /// cells: with cellSize 2, x = -0.5 gives col -1 and x = 3.9 gives col 1.
    /// </summary>
    public void RemapToUnitGrid(Vector3 position, out int row, out int col) {
        row = (int)Mathf.Floor(position.z / cellSize);
        col = (int)Mathf.Floor(position.x / cellSize);
    }

    public Vector3 RemapFromUnitGrid(IgCoord coord) {
        return RemapFromUnitGrid(coord.row, coord.col);
    }

    public Vector3 RemapFromUnitGrid(int row, int col) {
        // Gives the cell's minimum corner at y 0, not its center. For example, row 2, col 3 with
        // cellSize 2 gives (6, 0, 4).
        return new Vector3(col, 0.0f, row) * cellSize;
    }

    public int RemapToCellId(int row, int col) {
        return IgCoord.Pack(row, col);
    }

    public int RemapToCellId(Vector3 position) {
        int row, col;
        RemapToUnitGrid(position, out row, out col);

        return RemapToCellId(row, col);
    }

    public IgCoord RemapToCoord(Vector3 position) {
        int row, col;
        RemapToUnitGrid(position, out row, out col);

        return new IgCoord(row, col);
    }

    public void RemapFromCellId(int id, out int row, out int col) {
        IgCoord.Unpack(id, out row, out col);
    }

    public Vector3 RemapFromCellId(int id) {
        int row, col;
        RemapFromCellId(id, out row, out col);

        return RemapFromUnitGrid(row, col);
    }

    private void UpdateCellIndexCache() {
        cellCoordToIndexMap = new Dictionary<int, int>();
        for (int i = 0; i < cells.Length; i++) {
            // If two cells shared an id, the later one would win. AddCellAt never creates such
            // duplicates.
            cellCoordToIndexMap[cells[i].id] = i;
        }
    }

    public int FindCellIndexById(int id) {
        // Lets lookups work even when the map was never built or was cleared.
        if (cellCoordToIndexMap == null) {
            UpdateCellIndexCache();
        }
        int cellIndex;
        if (cellCoordToIndexMap.TryGetValue(id, out cellIndex)) {
            return cellIndex;
        }
        return -1;
    }

    public int FindCellIndexAt(Vector3 position) {
        return FindCellIndexById(RemapToCellId(position));
    }

    public int FindCellIndexByIdAndType(int id, Cell.Type type) {
        int index = FindCellIndexById(id);
        // Returns -1 both when the cell is missing and when its type differs.
        if (index != -1 && cells[index].type == type) {
            return index;
        }

        return -1;
    }

    public Vector3 CalcCellCenter(int row, int col) {
        // The y stays 0. For example, row 2, col 3 with cellSize 2 gives (7, 0, 5). Use
        // CalcCellCenterByIndex to get the stored height as y.
        return new Vector3(col + 0.5f, 0.0f, row + 0.5f) * cellSize;
    }

    public Vector3 CalcCellCenter(IgCoord crd) {
        return new Vector3(crd.col + 0.5f, 0.0f, crd.row + 0.5f) * cellSize;
    }

    public Vector3 CalcCellCenter(int id) {
        int row, col;
        RemapFromCellId(id, out row, out col);

        return CalcCellCenter(row, col);
    }

    public Vector3 CalcCellCenterByIndex(int index) {
        Vector3 pos = CalcCellCenter(cells[index].id);
        pos.y = cells[index].height;

        return pos;
    }

    public Vector3 CalcCellCenterWithHeight(IgCoord crd) {
        int index = FindCellIndexById(crd.id);
        // With no cell at that coordinate, the flat y-0 center is returned instead of failing.
        if (index == -1)
            return CalcCellCenter(crd);
        else
            return CalcCellCenterByIndex(index);
    }

    public void CalcCellBoundsById(int id, out Vector3 mins, out Vector3 maxs) {
        // This box is flat, with y 0 at both corners. CalcCellBoundsByIndex raises maxs.y to the
        // cell height instead.
        mins = RemapFromCellId(id);
        maxs = mins + new Vector3(cellSize, 0.0f, cellSize);
    }

    public void CalcCellBoundsByIndex(int index, out Vector3 mins, out Vector3 maxs) {
        mins = RemapFromCellId(cells[index].id);
        maxs = mins + new Vector3(cellSize, cells[index].height, cellSize);
    }

    public Vector3[] CalcCellQuadById(int id, float y) {
        Vector3 mins, maxs;
        CalcCellBoundsById(id, out mins, out maxs);
        mins.y = maxs.y = y;

        // The corners go around the edge in this order: min corner, +x corner, max corner, +z
        // corner. CalcFenceQuadByCellIdAndSide relies on these positions to pick an edge.
        return new Vector3[] {
            mins,
            new Vector3(maxs.x, mins.y, mins.z),
            maxs,
            new Vector3(mins.x, mins.y, maxs.z)
        };
    }

    public Vector3[] CalcCellQuadByIndex(int index, float y) {
        Vector3 mins, maxs;
        CalcCellBoundsByIndex(index, out mins, out maxs);
        // The y argument replaces the height taken from the bounds, so the result matches
        // CalcCellQuadById for the same cell.
        mins.y = maxs.y = y;

        return new Vector3[] {
            mins,
            new Vector3(maxs.x, mins.y, mins.z),
            maxs,
            new Vector3(mins.x, mins.y, maxs.z)
        };
    }

    public Vector3[] CalcFenceQuadByCellIndexAndSide(int cellIndex, IgSide side, bool tall) {
        return CalcFenceQuadByCellIdAndSide(cells[cellIndex].id, side, tall);
    }

    public Vector3[] CalcFenceQuadByCellIdAndSide(int cellId, IgSide side, bool tall) {
        float height = 0.0f;
        int cellIndex = FindCellIndexById(cellId);
        if (cellIndex != -1) {
            // A cell id with no stored cell gets a fence standing at height 0.
            height = cells[cellIndex].height;
        }
        Vector3[] quad = CalcCellQuadById(cellId, height);
        // A tall fence is one cell size high, and any other fence is half that.
        float fenceHeight = (tall) ? (cellSize) : (cellSize / 2);
        Vector3 fenceHgh = new Vector3(0.0f, fenceHeight, 0.0f);

        // Each case keeps one edge of the floor quad and moves the other two corners straight
        // above it, giving a vertical quad on that edge. North uses the +z edge (corners 3 and 2),
        // East the +x edge (1 and 2), West the min-x edge (0 and 3), and South the min-z edge (0
        // and 1).
        switch (side) {
            case IgSide.North: {
                    quad[0] = quad[3] + fenceHgh;
                    quad[1] = quad[2] + fenceHgh;
                    break;
                }
            case IgSide.East: {
                    quad[0] = quad[1] + fenceHgh;
                    quad[3] = quad[2] + fenceHgh;
                    break;
                }
            case IgSide.West: {
                    quad[1] = quad[0] + fenceHgh;
                    quad[2] = quad[3] + fenceHgh;
                    break;
                }
            case IgSide.South: {
                    quad[2] = quad[1] + fenceHgh;
                    quad[3] = quad[0] + fenceHgh;
                    break;
                }
        }

        return quad;
    }

    public Vector3[] CalcFenceQuadByIndex(int index) {
        Fence fence = fences[index];
        IgCoord beg = new IgCoord(fence.cellCoord1);
        IgCoord end = new IgCoord(fence.cellCoord2);
        var side = new IgSide();
        // The fence is built on the side of the lower-id cell that IgCoord.NeighbourSide reports.
        // When that call returns false, the method returns null, and DrawGrid skips the fence.
        if (IgCoord.NeighbourSide(beg, end, out side)) {
            return CalcFenceQuadByCellIdAndSide(beg.id, side, fence.tall);
        }
        return null;
    }

    // grid manipulation

    // 1. cells
    public int AddCellAt(int row, int col) {
        int id = RemapToCellId(row, col);
        int index = FindCellIndexById(id);
        // Reuses the existing index when the cell already exists, so repeated calls never create
        // duplicates.
        if (index == -1) {
            index = IgUtils.ArrayAppend(ref cells, new Cell(id));
            // Appending moves no other cell, so a single map entry is enough here. Removal needs a
            // full rebuild instead.
            cellCoordToIndexMap[id] = index;
            OnGridChanged();
        }

        return index;
    }

    public int AddCellAt(Vector3 position) {
        int row, col;
        RemapToUnitGrid(position, out row, out col);

        return AddCellAt(row, col);
    }

    public void RemoveCellAt(Vector3 position) {
        int index = FindCellIndexAt(position);
        if (index != -1) {
            RemoveCellByIndex(index);
        }
    }

    public void RemoveCellByIndex(int index) {
        IgUtils.ArrayRemoveAt(ref cells, index);
        // Removing a cell shifts every later cell down one slot. Without this rebuild, the map
        // would point ids at the wrong cells.
        UpdateCellIndexCache();

        OnGridChanged();
    }

    void OnGridChanged() {
    }

    void Reset() {
        // Unity calls Reset when the component is added or reset in the editor. The grid is then
        // left uninitialised until Init runs.
        Shutdown();
    }

    public bool IsInited() {
        // Only cells is checked, so after Init an empty grid still counts as initialised.
        return cells != null;
    }

    // 3. other
    public void Shutdown() {
        cells = null;
        cellCoordToIndexMap = null;
        fences = null;
    }

    public void OnDrawGizmos() {
        if (cellCount == 0) return;
        if (disableGizmos) return;

        // плохой способ, он вызывает отрисовку пазла на всех камерах

        //NOTE: плохой способ. лучшее событие OnDrawGizmos вызывается всеми камерами. событие OnRenderImage не работает
        if (((Camera.current.cullingMask >> this.gameObject.layer) & 1) == 0) return;
        DrawGrid();
    }

    public void OnRenderObject() {}

    public void DrawGrid() {
        const float height = 0.0f;
        const float transparency = 0.3f;

        if (drawGridMaterial == null) {
            // Looked up by shader name once, then kept for later calls.
            drawGridMaterial = new Material(Shader.Find("Debug/VertexColor"));            
        }
        drawGridMaterial.SetPass(0);
        // Draws four batches in order: filled cell quads tinted by type at alpha 0.3, white cell
        // outlines, fence quads (red if tall, blue otherwise, more opaque when enabled), and white
        // fence outlines. Each outline edge is sent as a vertex pair because GL.LINES consumes
        // pairs.
        GL.PushMatrix();
        GL.Begin(GL.QUADS);
        for (int i = 0; i < cellCount; ++i) {
            Vector3[] quad = CalcCellQuadById(cells[i].id, cells[i].height + height);

            Color color = Color.white;
            switch (cells[i].type) {
                case Cell.Type.Walkable:                color = new Color(0.0f, 1.0f, 0.0f, transparency); break;
                case Cell.Type.NotWalkableOpaque:       color = new Color(1.0f, 0.0f, 0.0f, transparency); break;
                case Cell.Type.NotWalkableTransparent:  color = new Color(0.0f, 0.0f, 1.0f, transparency); break;
                // Any other cell type keeps the white color.
                default:                                break;
            }

            GL.Color(color);
            GL.Vertex(quad[0]);
            GL.Vertex(quad[1]);
            GL.Vertex(quad[2]);
            GL.Vertex(quad[3]);
        }
        GL.End();

        GL.Begin(GL.LINES);

        GL.Color(Color.white);
        for (int i = 0; i < cellCount; ++i) {
            Vector3[] quad = CalcCellQuadById(cells[i].id, cells[i].height + height);

            GL.Vertex(quad[0]); GL.Vertex(quad[1]);
            GL.Vertex(quad[1]); GL.Vertex(quad[2]);
            GL.Vertex(quad[2]); GL.Vertex(quad[3]);
            GL.Vertex(quad[3]); GL.Vertex(quad[0]);
        }
        GL.End();

        GL.Begin(GL.QUADS);
        for (int i = 0; i < fences.Length; ++i) {
            Vector3[] quad = CalcFenceQuadByIndex(i);
            if (quad != null) {
                Color color = fences[i].tall ? (Color.red) : (Color.blue);
                // An enabled fence is drawn at alpha 0.4 and a disabled one at 0.1.
                color.a = IsFenceEnabled(i) ? (0.4f) : (0.1f);

                GL.Color(color);
                GL.Vertex(quad[0]);
                GL.Vertex(quad[1]);
                GL.Vertex(quad[2]);
                GL.Vertex(quad[3]);
            }
        }
        GL.End();

        GL.Begin(GL.LINES);
        GL.Color(Color.white);
        for (int i = 0; i < fences.Length; ++i) {
            Vector3[] quad = CalcFenceQuadByIndex(i);
            if (quad != null) {
                GL.Vertex(quad[0]); GL.Vertex(quad[1]);
                GL.Vertex(quad[1]); GL.Vertex(quad[2]);
                GL.Vertex(quad[2]); GL.Vertex(quad[3]);
                GL.Vertex(quad[3]); GL.Vertex(quad[0]);
            }
        }
        GL.End();
        GL.PopMatrix();
    }

    public int TraceCell(Ray ray, out Vector2 uv) {
        // Scans cells in array order and returns the first one hit. A hit means the ray meets the
        // horizontal plane at that cell's height at a point inside the cell's square on x and z.
        for (int i = 0; i < cells.Length; ++i) {
            Vector3 pos = RemapFromCellId(cells[i].id);
            pos.y = cells[i].height;
            Plane plane = new Plane(Vector3.up, pos);
            float dist = 0.0f;
            if (plane.Raycast(ray, out dist)) {
                Rect rect = new Rect(pos.x, pos.z, cellSize, cellSize);
                Vector2 pt = IgUtils.To2D(ray.GetPoint(dist));
                if (rect.Contains(pt)) {
                    // got it!
                    uv.x = (pt.x - rect.xMin) / rect.width;
                    uv.y = (pt.y - rect.yMin) / rect.height;

                    return i;
                }
            }
        }

        // When no cell is hit, the method returns -1 with uv set to zero.
        uv = Vector2.zero;
        return -1;
    }

    public int AddFence(IgCoord cell1, IgCoord cell2, bool tall, Fence.Surface surface) {
        int index = FindFence(cell1, cell2);
        // An existing fence between the same two cells keeps its index and enabled state, and only
        // its tall and surface values are updated.
        if (index == -1) {
            var fence = new Fence();
            fence.cellCoord1 = cell1.id;
            fence.cellCoord2 = cell2.id;
            fence.tall = tall;
            fence.surface = surface;

            // Storing the smaller id first makes (a, b) and (b, a) the same fence, which matches
            // how FindFence orders its search.
            if (fence.cellCoord1 > fence.cellCoord2) {
                IgUtils.Swap(ref fence.cellCoord1, ref fence.cellCoord2);
            }

            // The fence array's length before appending is the index the new fence will occupy.
            index = fences.Length;
            IgUtils.ArrayAppend(ref fences, fence);
        }
        else {
            fences[index].tall = tall;
            fences[index].surface = surface;
        }

        return index;
    }

    public void RemoveFence(IgCoord cell1, IgCoord cell2) {
        int index = FindFence(cell1, cell2);
        if (index != -1) {
            IgUtils.ArrayRemoveAt(ref fences, index);
            // Walks backwards so that removing an entry does not skip the next one. The entry
            // equal to the removed index is dropped, and larger entries are decremented to follow
            // the shifted fences. For example, removing fence 2 turns [1, 2, 5] into [1, 4].
            for (int i = disabledFences.Length - 1; i >= 0; --i) {
                if (disabledFences[i] == index) {
                    IgUtils.ArrayRemoveAt(ref disabledFences, i);
                }
                else if (disabledFences[i] > index) {
                    --disabledFences[i];
                }
            }
        }
    }

    public bool IsTallFence(int index) {
        return fences[index].tall;
    }

    public Fence GetFence(int index) {
        return fences[index];
    }

    public int FindFence(IgCoord cell1, IgCoord cell2) {
        int id1 = cell1.id;
        int id2 = cell2.id;
        if (id1 > id2) {
            IgUtils.Swap(ref id1, ref id2);
        }

        // Sorts the pair the same way AddFence does, then does a linear search that returns -1
        // when no fence matches.
        return Array.FindIndex(fences, (e) => e.cellCoord1 == id1 && e.cellCoord2 == id2);
    }

    public Fence FindFenceData(IgCoord cell1, IgCoord cell2) {
        int index = FindFence(cell1, cell2);
        if (index < 0) {
            return null;
        }
        return fences[index];
    }

    public void EnableFence(int index, bool enable) {
        // Enabling removes the index from the disabled list. Disabling adds it only once, creating
        // the list if it is null.
        if (enable) {
            if (disabledFences != null) {
                IgUtils.ArrayRemove(ref disabledFences, index);
            }
        }
        else {
            if (disabledFences == null) {
                disabledFences = new int[] { index };
            }
            else {
                IgUtils.ArrayAppendUnique(ref disabledFences, index);
            }
        }
    }

    public bool IsFenceEnabled(int index) {
        // Treats any index missing from disabledFences as enabled, including indices that have no
        // fence.
        return Array.IndexOf(disabledFences, index) == -1;
    }

    /// <summary>
    /// Snaps pt to the center of the existing cell that contains it, using the cell height as y.
    /// When there is no cell there, it returns false and leaves pt unchanged.
    /// </summary>
    public bool AlignPoint(ref Vector3 pt) {
        int cellId = this.RemapToCellId(pt);
        int cellIndex = this.FindCellIndexById(cellId);
        if (cellIndex != -1) {
            pt = CalcCellCenter(cellId);
            pt.y = this[cellIndex].height;
            return true;
        }
        return false;
    }

    public override void OnDestroy() {
        if (drawGridMaterial != null) {
            // Destroys the material that DrawGrid created lazily before the base class cleanup
            // runs.
            GameObject.DestroyImmediate(drawGridMaterial);
            drawGridMaterial = null;
        }
        base.OnDestroy();
    }

    /// <summary>
    /// Клетка сетки
    /// </summary>
    [Serializable]
    public class Cell {
        /// <summary>
        /// The id is the packed row and column that IgCoord.Unpack turns back into a coordinate.
        /// Height becomes the y of the cell's drawn quad and of its aligned points.
        /// </summary>
        public int id;
        public Type type;
        public float height;

        public enum Type {
            Walkable,               // пустая клетка, по которой можно ходить
            NotWalkableOpaque,      // клетка, занятая под непрозрачный предмет - линия физического препятствия таких предметов должна замыкаться по периметру
            NotWalkableTransparent, // клетка, занятая под полупрозрачный предмет  -  линия физического препятствия таких предметов замыканаться по периметру не должна
        }

        public Cell(int id) {
            this.id = id;
        }

        public Cell(int row, int col) {
            // Produces the same id as RemapToCellId(row, col).
            id = IgCoord.Pack(row, col);
        }

        public IgCoord coord { get { return new IgCoord(id); } }
    }

    [Serializable]
    public class Fence {
        public enum Surface {
            Unknown = 0,  // Default flat terrain
            Metal = 1,  // Metal terrain
            None = 100 // user didn't detect terrain type
        }
        /// <summary>
        /// AddFence keeps cellCoord1 no larger than cellCoord2.
        /// </summary>
        public int cellCoord1;
        public int cellCoord2;
        public bool tall;
        public Surface surface;
    }
}
