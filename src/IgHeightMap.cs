/*
 * Stores one height per cell in a dense rectangle of rows by columns starting at (minRow, minCol),
 * kept row-major in a flat array. Cells map to world XZ by flooring z and x over cellSize. Resize
 * and Grow reallocate the rectangle and copy the heights where old and new overlap. Reads outside
 * the rectangle return 0, and GetHeightInterpolated blends the four nearest cell centers.
 */
using System.Collections;
using UnityEngine;

[System.Serializable]
public class IgHeightMap {
	[HideInInspector][SerializeField] public int cols;
	[HideInInspector][SerializeField] int rows;
	[SerializeField] [HideInInspector] int minRow;
	[SerializeField] [HideInInspector] int minCol;
	[HideInInspector][SerializeField] float[] heights = new float[0];
	[SerializeField][HideInInspector]public float _cellSize = 2.0f;

	public IgHeightMap() { }

	public IgCoord min { get { return new IgCoord(minRow, minCol); } }
	public IgCoord max { get { return new IgCoord(maxRow, maxCol); } }
	public float cellSize { get { return _cellSize; } }

	/// <summary>
	/// Both maxRow and maxCol are inclusive, so with rows 0 maxRow is minRow - 1.
	/// </summary>
	int maxRow { get { return minRow + rows - 1; } }
	int maxCol { get { return minCol + cols - 1; } }

	public void Init(IgCoord min, IgCoord max, float cellSize) {
		_cellSize = cellSize;

		this.minRow = min.row;
		this.minCol = min.col;

		// Clamping to 0 turns reversed bounds into an empty map rather than a negative size.
		this.cols = Mathf.Max(max.col - min.col + 1, 0);
		this.rows = Mathf.Max(max.row - min.row + 1, 0);

		this.heights = new float[ this.cols * this.rows ];
	}

	public bool Resize(IgCoord min, IgCoord max) {
		IgMath.UpdateMax(ref max.row, min.row);
		IgMath.UpdateMax(ref max.col, min.col);

		if ((min.row == minRow) && (min.col == minCol) && (max.row == maxRow) && (max.col == maxCol)) {
			return false; // nothing changed
		}

		// This is the overlap of the old and new rectangles. When they do not overlap, the copy
		// loops do nothing and every height starts at 0.
		IgCoord cropMin = new IgCoord(Mathf.Max(min.row, minRow), Mathf.Max(min.col, minCol));
		IgCoord cropMax = new IgCoord(Mathf.Min(max.row, maxRow), Mathf.Min(max.col, maxCol));

		float[] oldHeights = heights;
		int oldMinRow = minRow, oldMinCol = minCol;
		int oldCols = cols;

		Init(min, max, _cellSize);

		for (int i = cropMin.row; i <= cropMax.row; ++i) {
			for (int j = cropMin.col; j <= cropMax.col; ++j) {
				// Uses the saved old origin and width because Init has already replaced them. For
				// example, with old origin (0, 0) and 4 columns, cell (2, 3) was at old index 11.
				int oldIndex = (i - oldMinRow) * oldCols + (j - oldMinCol);
				this.heights[CoordToIndex(i, j)] = oldHeights[oldIndex];
			}
		}

		return true;
	}

	public bool Grow(IgCoord min, IgCoord max) {
		IgMath.UpdateMax(ref max.row, min.row);
		IgMath.UpdateMax(ref max.col, min.col);

		// Returns false when the request already lies inside the map. Otherwise it resizes to
		// exactly the requested rectangle, which can drop rows or columns on a side the request
		// does not reach.
		if ((min.row >= minRow) && (min.col >= minCol) && (max.row <= maxRow) && (max.col <= maxCol)) {
			return false; // grid enough
		}

		return Resize(min, max);
	}

	public float GetHeight(IgCoord coord) {
		int ind = CoordToIndex(coord.row, coord.col);
		// The column is checked as well as the flat index, so a column outside the grid never
		// reads a neighbouring row's cell. Outside the grid the height is 0.
		if ((coord.col >= minCol) && (coord.col <= maxCol) && (ind >= 0) && (ind < heights.Length)) {
			return heights[ind];
		}

		return 0.0f;
	}

	public float GetHeight(Vector3 pt) {
		return GetHeight(this.CellAt(pt));
	}


	public float GetHeightInterpolated(Vector3 pt) {
		IgCoord coord = this.CellAt(pt);
		Vector3 center = this.CellCenter(coord);
		// Picks the neighbouring row and column on the same side of the cell center as pt. The
		// four centers carry their heights as y, which is 0 outside the map. Their projections
		// onto the lines toward the neighbours serve as blend factors, first along x and then
		// along z.
		IgCoord secCoord = (pt.z < center.z) ? coord.south : coord.north;
		Vector3 secCenter = this.CellCenter(secCoord);

		IgCoord thrdCoord = (pt.x < center.x) ? coord.west : coord.east;
		Vector3 thrdCenter = this.CellCenter(thrdCoord);
		IgCoord fourCoord = new IgCoord(secCoord.row, thrdCoord.col);
		Vector3 fourCenter = this.CellCenter(fourCoord);

		var line1 = new IgLine(new Vector3(center.x, 0, center.z), new Vector3(thrdCenter.x, 0, thrdCenter.z));
		float proj1 = line1.Projection(pt);

		float interpLx = Mathf.Lerp(center.y, thrdCenter.y, proj1);
		float interpRx = Mathf.Lerp(secCenter.y, fourCenter.y, proj1);

		var line2 = new IgLine(new Vector3(center.x, 0, center.z), new Vector3(secCenter.x, 0, secCenter.z));
		float proj2 = line2.Projection(pt);

		float height = Mathf.Lerp(interpLx, interpRx, proj2);

		return height;
	}

	public void SetHeight(IgCoord coord, float hgh) {
		// Unlike GetHeight, there is no range check, so callers must pass a coordinate inside min
		// to max.
		int ind = this.CoordToIndex(coord.row, coord.col);
		heights[ind] = hgh;
	}

	public void SetHeight(int idx, float hgh) {
		heights[idx] = hgh;
	}

	int CoordToIndex(int row, int col) {
		row -= minRow; col -= minCol;
		return row * cols + col;
	}

	int CoordToIndex(IgCoord crd) {
		int row = crd.row - minRow;
		int col = crd.col - minCol;
		return row*cols+col;
	}

	public System.Collections.ArrayList ToArrayList() {
		// Copies the heights into a new ArrayList of boxed floats in row-major order.
		return new System.Collections.ArrayList(heights);
	}

	public IgCoord CellAt(Vector3 position) {
		return CellAt(position, this._cellSize);
	}

	public Vector3 CellCenter(IgCoord coord) {
		return CellCenter(coord, this._cellSize, GetHeight(coord));
	}

	public void CellBounds(IgCoord coord, out Vector3 min, out Vector3 max) {
		CellBounds(coord, this._cellSize, this.GetHeight(coord), out min, out max);
	}

	public static IgCoord CellAt(Vector3 position, float cellSize) {
		IgCoord res;
		// Flooring sends negative positions to negative rows and columns.
		res.row = (int)Mathf.Floor(position.z / cellSize);
		res.col = (int)Mathf.Floor(position.x / cellSize);
		return res;
	}

	public static Vector3 CellCenter(IgCoord coord, float cellSize, float hgh) {
		// For example, row 1, col 2 with cellSize 2 and height h gives (5, h, 3).
		return new Vector3((coord.col + 0.5f) * cellSize, hgh, (coord.row + 0.5f) * cellSize);
	}

	public static void CellBounds(IgCoord coord, float cellSize, float hgh, out Vector3 min, out Vector3 max) {
		Vector3 center = CellCenter(coord, cellSize, hgh);
		Vector3 offset = new Vector3(cellSize * 0.5f, 0, cellSize * 0.5f);
		// Both min and max share the height h as y, so the box is flat.
		min = center - offset;
		max = center + offset;
	}

}
