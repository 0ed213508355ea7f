/*
 * Describes a set of grid cells attached to an object, so the zone moves and turns with it. Each
 * cell is stored as a packed row/column offset from the grid coordinate under the transform, in an
 * unrotated frame. The cells property rotates these offsets by the object's Y rotation, snapped to
 * quarter turns, adds the current coordinate, and caches the result until position, rotation or
 * offsets change. Add and Remove apply the inverse mapping, so callers always work in grid
 * coordinates.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

[AddComponentMenu("IG/Zone")]
[SaveGameSerialize]
public class IgZone : MonoBehaviour
{
    private enum Rotation
    {
        R0,
        R90,
        R180,
        R270,
    }

    [DoNotSerialize]
    public Color currentColor;

    [DoNotSerialize]
    public Color defaultColor = new Color(1, 0, 0, 1);
    [DoNotSerialize]
    public Color editColor = new Color(0, 0, 0, 1);

    /// <summary>
    /// This is the only persisted cell data. It holds offsets rather than absolute cells, so moving
    /// or rotating the object carries the zone along.
    /// </summary>
    [HideInInspector, SerializeField, Serialize]
    private int[] cellsOffset = new int[0];

    /// <summary>
    /// Holds the grid cells derived from cellsOffset for cachedRotation and cachedCoord; null marks
    /// the cache as stale.
    /// </summary>
    [DoNotSerialize]
    private IgCoord[] cachedCells;
    [DoNotSerialize]
    private IgZone.Rotation cachedRotation;

    [DoNotSerialize]
    private IgCoord cachedCoord = IgCoord.invalid;

    public virtual IgCoord[] cells
    {
        get
        {
            UpdateCached();
            return cachedCells;
        }
    }

    public IgCoord coord
    {
        get
        {
            // Without an instantiated grid the zone is anchored at (0,0).
            return IgSingletonMonoBehaviour<IgGrid>.isInstantiated ? IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(transform.position) : new IgCoord(0, 0);
        }
    }

    /// <summary>
    /// Returns the graph node indices of the zone's cells in cell order. Cells for which
    /// FindNodeIndexAt gives -1 are dropped, and the array is then trimmed to the number found.
    /// </summary>
    public Int32[] GraphNodes(IgGraph gr)
    {
        var c = cells;
        var nodes = new int[c.Length];
        var nlen = 0;

        for (int j = 0; j < c.Length;++j )
        {
            var ind = gr.FindNodeIndexAt(c[j]);
            if (ind != -1)
                nodes[nlen++] = ind;
        }

        Array.Resize(ref nodes, nlen);

        return nodes;
    }

    public Int32[] CellIds
    {
        get
        {
            var c = cells;
            var ids = new int[c.Length];

            for (int j = 0; j < ids.Length; ++j)
                ids[j] = c[j].id;

            return ids;
        }
    }

    public bool isEmpty
    {
        get
        {
            return cellsOffset == null || cellsOffset.Length == 0;
        }
    }

    public bool Check(IgCoord cell)
    {
        UpdateCached();
        return Array.IndexOf(cachedCells, cell) != -1;
    }

    public void Add(IgCoord cell)
    {
        // The grid cell is turned into an offset for the current position and rotation before it
        // is stored. Clearing the cache makes the next read rebuild it.
        IgUtils.ArrayAppendUnique(ref cellsOffset, InvTranslateOffset(cell, coord, rotation));
        cachedCells = null;
    }

    public void Remove(IgCoord cell)
    {
        IgUtils.ArrayRemove(ref cellsOffset, InvTranslateOffset(cell, coord, rotation));
        cachedCells = null;
    }

    public void Clear()
    {
        cellsOffset = new int[0];
        cachedCells = null;
    }

    private void UpdateCached()
    {
        // The cache is rebuilt when the object has turned into another quarter, moved to another
        // grid cell, or had its offsets changed. Small moves within one cell reuse the cache.
        if (cachedRotation != rotation || cachedCoord != coord || cachedCells == null)
        {
            cachedRotation = rotation;
            cachedCoord = coord;
            
            if (cellsOffset == null)
                cellsOffset = new int[0];

            cachedCells = new IgCoord[cellsOffset.Length];
            for (int i = 0; i < cellsOffset.Length; ++i)
                cachedCells[i] = TranslateOffset(cellsOffset[i], cachedCoord, cachedRotation);
        }
    }

    private IgZone.Rotation rotation
    {
        get
        {
            // Snaps the Y angle to a quarter turn, so 100 degrees gives R90. The bounds 45, 135
            // and 225 fall to the next quarter: exactly 45 gives R90, and exactly 315 gives R270.
            float curAngle = IgMath.AngleNormalize_360(transform.rotation.eulerAngles.y);
            if (curAngle < 45 || curAngle > 315)
                return IgZone.Rotation.R0;
            else if (curAngle < 135)
                return IgZone.Rotation.R90;
            else if (curAngle < 225)
                return IgZone.Rotation.R180;
            else
                return IgZone.Rotation.R270;
        }
    }

    /// <summary>
    /// Rotates an offset by quarter turns and adds origin o. Offset (1,0) at origin (5,5) gives
    /// (6,5) for R0, (5,6) for R90, (4,5) for R180 and (5,4) for R270.
    /// </summary>
    private IgCoord TranslateOffset(int offset, IgCoord o, IgZone.Rotation r)
    {
        int row = 0;
        int col = 0;
        IgCoord.Unpack(offset, out row, out col);

        switch (r)
        {
            case IgZone.Rotation.R90:
                return new IgCoord(o.row - col, o.col + row);
            case IgZone.Rotation.R180:
                return new IgCoord(o.row - row, o.col - col);
            case IgZone.Rotation.R270:
                return new IgCoord(o.row + col, o.col - row);
            default:
                return new IgCoord(o.row + row, o.col + col);
        }
    }

    /// <summary>
    /// Inverse of TranslateOffset. Cell (5,6) at origin (5,5) with R90 gives row 0 and col 1, which
    /// is stored as offset (1,0); TranslateOffset maps that offset back to (5,6). The two switches
    /// must stay in step, or stored cells will shift.
    /// </summary>
    private int InvTranslateOffset(IgCoord crd, IgCoord o, IgZone.Rotation r)
    {
        int row = crd.row - o.row;
        int col = crd.col - o.col;
        switch (r)
        {
            case IgZone.Rotation.R90:
                return new IgCoord(col, -row).id;
            case IgZone.Rotation.R180:
                return new IgCoord(-row, -col).id;
            case IgZone.Rotation.R270:
                return new IgCoord(-col, row).id;
            default:
                return new IgCoord(row, col).id;
        }
    }

    /// <summary>
    /// Averages the cells' rows and columns and returns the cell with the smallest squared distance
    /// to that mean, keeping the first such cell on ties. Cells (0,0), (0,1) and (0,2) average to
    /// column 1 and give (0,1). An empty zone returns IgCoord.invalid.
    /// </summary>
    public IgCoord NearestToCenterCell()
    {
        var _cells = cells;
        if (_cells == null || _cells.Length == 0)
            return IgCoord.invalid;

        int sumRow = 0, sumCol = 0;
        foreach (var c in _cells)
        {
            sumRow += c.row;
            sumCol += c.col;
        }

        Vector2 center = new Vector2(sumCol, sumRow) / _cells.Length;

        IgCoord bestCrd = _cells[0];
        var bestCrdDist = (bestCrd.AsVector2() - center).sqrMagnitude;

        for (int i = 1; i < _cells.Length; i++)
        {
            var crd = _cells[i];
            var dist = (crd.AsVector2() - center).sqrMagnitude;
            if (dist < bestCrdDist)
            {
                bestCrdDist = dist;
                bestCrd = crd;
            }
        }
        return bestCrd;
    }

    /// <summary>
    /// Scans linearly for the smallest Manhattan distance to the given coordinate; ties keep the
    /// earlier cell, and an empty zone returns IgCoord.invalid.
    /// </summary>
    public IgCoord NearestManhattan(IgCoord coord)
    {
        var nearestCell = IgCoord.invalid;
        var minDist = Int32.MaxValue;

        var z1cells = cells;
        foreach (var c in z1cells)
        {
            var dist = IgCoord.ManhattanDistance(coord, c);
            if (dist < minDist)
            {
                minDist = dist;
                nearestCell = c;
            }
        }

        return nearestCell;
    }

    public static IgCoord[] Intersection(IgZone z1, IgZone z2)
    {
        return Intersection(z1, z2, new IgCoord(0));
    }

    /// <summary>
    /// Collects the cells of z1 that land on a z2 cell once shifted by source. The unshifted z1
    /// cells are returned, or an empty array when nothing matches.
    /// </summary>
    public static IgCoord[] Intersection(IgZone z1, IgZone z2, IgCoord source)
    {
        var z1cells = z1.cells;
        var z2cells = z2.cells;

        var arr = new IgCoord[0];
        for (int i = 0; i < z1cells.Length; ++i)
            if (IgUtils.ArrayContains(z2cells, z1cells[i] + source))
                IgUtils.ArrayAppend(ref arr, z1cells[i]);

        return arr;
    }

    /// <summary>
    /// Either zone being empty gives false. The larger cell array is passed first, and when that
    /// swaps the zones, the sign of the shift in add_func is flipped as well.
    /// </summary>
    public static bool CheckIntersection(IgZone z1, IgZone z2, IgCoord source)
    {
        var z1cells = z1.cells;
        var z2cells = z2.cells;

        if (z1cells == null || z2cells == null || z1cells.Length == 0 || z2cells.Length == 0)
            return false;

        var swaped = false;
        if (z1cells.Length < z2cells.Length)
        {
            var t = z2cells;
            z2cells = z1cells;
            z1cells = t;
            swaped = true;
        }

        ActionR<IgCoord, IgCoord> add_func = null;

        if( swaped )
            add_func = (IgCoord co) => { return co + source; };
        else
            add_func = (IgCoord co) => { return co - source; };

        return IgUtils.ArrayIntersection(z1cells, z2cells, IgCoord.Comparer, add_func);
    }

    /// <summary>
    /// найти ближайщие клетки из разрешающих зон. при равности расстояний до клеток, выбирается первая пара
    /// </summary>
    public static int FindNearests(IgZone z1, IgZone z2, out IgCoord c1, out IgCoord c2)
    {
        // Both zones need at least one cell, because element 0 of each seeds the search. The loops
        // stop as soon as distance 0 is found, and the strict comparison keeps the first pair in
        // loop order on ties.
        var z1cells = z1.cells;
        var z2cells = z2.cells;

        c1 = z1cells[0];
        c2 = z2cells[0];
        var minDist = c1.ManhattanDistance(c2);

        for (int i = 0; i < z1cells.Length && minDist > 0; ++i)
        {
            for (int j = 0; j < z2cells.Length && minDist > 0; ++j)
            {
                var crd = z2cells[j];
                var dist = crd.ManhattanDistance(z1cells[i]);

                if (dist < minDist)
                {
                    minDist = dist;
                    c1 = z1cells[i];
                    c2 = z2cells[j];
                }
            }
        }

        return minDist;
    }

    /// <summary>
    /// найти ближайщие клетки из разрешающих зон. при равности расстояний до клеток, выбираются все возможные пары
    /// </summary>
    public static int FindNearests(IgZone z1, IgZone z2, out IgCoord[] c1, out IgCoord[] c2)
    {
        var z1cells = z1.cells;
        var z2cells = z2.cells;

        c1 = null;
        c2 = null;
        // Both zones need at least one cell. A smaller distance resets both arrays, and the
        // equality check right after it adds the new pair, so neither array is left null. Each
        // array collects the cells of its zone that take part in some pair at the minimum
        // distance.
        var minDist = z1cells[0].ManhattanDistance(z2cells[0]);

        for (int i = 0; i < z1cells.Length; ++i)
            for (int j = 0; j < z2cells.Length; ++j)
            {
                var dist = z2cells[j].ManhattanDistance(z1cells[i]);
                if (dist < minDist) {
                    minDist = dist;

                    c1 = null;
                    c2 = null;
                }

                if (dist == minDist)
                {
                    IgUtils.ArrayAppendUnique(ref c1, z1cells[i]);
                    IgUtils.ArrayAppendUnique(ref c2, z2cells[j]);
                }
            }

        return minDist;
    }

    public bool CheckUnitsNear()
    {
        // Returns true when any living unit stands on a cross neighbour of any zone cell; no units
        // or no cells gives false.
        var all_units = IgUnit.units;
        if (all_units == null || all_units.Length == 0)
            return false;

        var zone_cells = cells;
        if (zone_cells == null || zone_cells.Length == 0)
            return false;

        for (int i = 0; i < zone_cells.Length; ++i)
        {
            var neighbours = zone_cells[i].GetNeigboursCross();

            foreach (var u in all_units)
            {
                if (u.dead)
                    continue;

                if (Array.FindIndex(neighbours, (IgCoord obj) => { return obj == u.coord; }) != -1)
                    return true;
            }
        }

        return false;
    }
}
