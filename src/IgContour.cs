using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The outline of a zone of cells, walked clockwise seen from above: edges of the zone's cells
/// that face out, and the corners where the outline turns.
/// </summary>
public static class IgContour
{
	public class ContourElement
	{
		public enum Element
		{
			Side,
			InnerCorner,
			OuterCorner
		}

		/// <summary>
		/// A cell and one of its sides.
		/// </summary>
		public struct CellSide
		{
			public IgCoord cell;
			public IgSideDesc side;
		}

		public Element element;
		/// <summary>
		/// A side element's edge; the edge a corner turns from.
		/// </summary>
		public CellSide begin;
		/// <summary>
		/// A side element's edge; the edge a corner turns to.
		/// </summary>
		public CellSide end;
		/// <summary>
		/// Where the element starts: the first corner of an edge, or the corner point itself.
		/// </summary>
		public Vector3 corner;
		/// <summary>
		/// The walk's direction along the element.
		/// </summary>
		public Vector3 direction;
		/// <summary>
		/// A cell's size for a side, 0 for a corner.
		/// </summary>
		public float length;

		/// <summary>
		/// The point at the given distance from the start along the element.
		/// </summary>
		public Vector3 point(float offset)
		{
			return corner + direction * offset;
		}
	}

	/// <summary>
	/// The elements of the zone's outline, in no particular order.
	/// </summary>
	public static ContourElement[] BuildContourElements(IgCoord[] cells)
	{
		HashSet<int> zone = new HashSet<int>();
		foreach (IgCoord c in cells)
		{
			zone.Add(c.id);
		}
		IgGrid grid = IgSingletonMonoBehaviour<IgGrid>.i;
		float half = grid.cellSize * 0.5f;
		List<ContourElement> result = new List<ContourElement>();
		foreach (IgCoord cell in cells)
		{
			foreach (IgSide s in new[] { IgSide.North, IgSide.East, IgSide.South, IgSide.West })
			{
				IgSideDesc side = IgSideDesc.Get(s);
				if (zone.Contains(cell.NeighbourCoord(s).id))
				{
					continue;
				}
				Vector3 center = grid.CalcCellCenter(cell);
				ContourElement edge = new ContourElement();
				edge.element = ContourElement.Element.Side;
				edge.begin = edge.end = new ContourElement.CellSide { cell = cell, side = side };
				edge.corner = center + (side.direction + side.left.direction) * half;
				edge.direction = side.right.direction;
				edge.length = grid.cellSize;
				result.Add(edge);

				// How the walk goes on past the edge's end.
				IgCoord next = cell.NeighbourCoord(side.right.side);
				ContourElement turn = null;
				if (!zone.Contains(next.id))
				{
					turn = new ContourElement();
					turn.element = ContourElement.Element.OuterCorner;
					turn.end = new ContourElement.CellSide { cell = cell, side = side.right };
				}
				else if (zone.Contains(next.NeighbourCoord(s).id))
				{
					turn = new ContourElement();
					turn.element = ContourElement.Element.InnerCorner;
					turn.end = new ContourElement.CellSide { cell = next.NeighbourCoord(s), side = side.left };
				}
				if (turn != null)
				{
					turn.begin = edge.begin;
					turn.corner = center + (side.direction + side.right.direction) * half;
					turn.direction = side.right.direction;
					turn.length = 0f;
					result.Add(turn);
				}
			}
		}
		return result.ToArray();
	}

	/// <summary>
	/// Puts the elements in walking order, each after the one it follows. Separate outlines
	/// come one after another.
	/// </summary>
	public static ContourElement[] LinkContour(ContourElement[] elements)
	{
		Dictionary<long, ContourElement> sides = new Dictionary<long, ContourElement>();
		Dictionary<long, ContourElement> turns = new Dictionary<long, ContourElement>();
		foreach (ContourElement e in elements)
		{
			(e.element == ContourElement.Element.Side ? sides : turns)[Key(e.begin)] = e;
		}
		List<ContourElement> result = new List<ContourElement>();
		HashSet<ContourElement> used = new HashSet<ContourElement>();
		foreach (ContourElement first in elements)
		{
			ContourElement e = first;
			while (e != null && used.Add(e))
			{
				result.Add(e);
				ContourElement next = null;
				if (e.element != ContourElement.Element.Side)
				{
					sides.TryGetValue(Key(e.end), out next);
				}
				else if (!turns.TryGetValue(Key(e.end), out next))
				{
					// Straight on: the same side of the next cell.
					ContourElement.CellSide straight = new ContourElement.CellSide { cell = e.end.cell.NeighbourCoord(e.end.side.right.side), side = e.end.side };
					sides.TryGetValue(Key(straight), out next);
				}
				e = next;
			}
		}
		return result.ToArray();
	}

	static long Key(ContourElement.CellSide cs)
	{
		return (long)cs.cell.id * 4 + (int)cs.side.side;
	}
}
