using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A grid cell: row runs along z (north), col along x (east). id packs both into one int,
/// 16 bits each, so negative offsets pack and unpack too.
/// </summary>
[Serializable]
public struct IgCoord
{
	public int row;
	public int col;

	/// <summary>
	/// No cell. Its id unpacks back to it.
	/// </summary>
	public static readonly IgCoord invalid = new IgCoord(short.MinValue, short.MinValue);

	public static readonly IEqualityComparer<IgCoord> Comparer = new CoordComparer();

	public IgCoord(int row, int col)
	{
		this.row = row;
		this.col = col;
	}

	public IgCoord(int id)
	{
		Unpack(id, out row, out col);
	}

	public static int Pack(int row, int col)
	{
		return (row << 16) | (col & 0xFFFF);
	}

	public static void Unpack(int id, out int row, out int col)
	{
		row = id >> 16;
		col = (short)(id & 0xFFFF);
	}

	public int id
	{
		get { return Pack(row, col); }
	}

	public bool isValid
	{
		get { return row != invalid.row || col != invalid.col; }
	}

	public IgCoord north { get { return new IgCoord(row + 1, col); } }
	public IgCoord south { get { return new IgCoord(row - 1, col); } }
	public IgCoord east { get { return new IgCoord(row, col + 1); } }
	public IgCoord west { get { return new IgCoord(row, col - 1); } }
	public IgCoord northEast { get { return new IgCoord(row + 1, col + 1); } }
	public IgCoord northWest { get { return new IgCoord(row + 1, col - 1); } }
	public IgCoord southEast { get { return new IgCoord(row - 1, col + 1); } }
	public IgCoord southWest { get { return new IgCoord(row - 1, col - 1); } }

	public IgCoord NeighbourCoord(IgSide side)
	{
		switch (side)
		{
			case IgSide.North: return north;
			case IgSide.East: return east;
			case IgSide.South: return south;
			default: return west;
		}
	}

	/// <summary>
	/// The four neighbours in IgSide order.
	/// </summary>
	public IgCoord[] GetNeigboursCross()
	{
		return new IgCoord[] { north, east, south, west };
	}

	/// <summary>
	/// True when b is next to a across one side, which is given in side.
	/// </summary>
	public static bool NeighbourSide(IgCoord a, IgCoord b, out IgSide side)
	{
		for (int i = 0; i < 4; i++)
		{
			if (a.NeighbourCoord((IgSide)i) == b)
			{
				side = (IgSide)i;
				return true;
			}
		}
		side = IgSide.North;
		return false;
	}

	public static int ManhattanDistance(IgCoord a, IgCoord b)
	{
		return Math.Abs(a.row - b.row) + Math.Abs(a.col - b.col);
	}

	public int ManhattanDistance(IgCoord other)
	{
		return ManhattanDistance(this, other);
	}

	public int IntDistanceSqr(IgCoord other)
	{
		int r = row - other.row;
		int c = col - other.col;
		return r * r + c * c;
	}

	public float RealDistanceSqr(IgCoord other)
	{
		return IntDistanceSqr(other);
	}

	/// <summary>
	/// Within a circle of the given radius in cells.
	/// </summary>
	public bool IsCoordInRange(IgCoord other, int range)
	{
		return IntDistanceSqr(other) <= range * range;
	}

	/// <summary>
	/// x is col and y is row, as IgUtils.To2D maps x and z.
	/// </summary>
	public Vector2 AsVector2()
	{
		return new Vector2(col, row);
	}

	/// <summary>
	/// Yaw in degrees from this cell towards other, as IgMath.DirectionToYaw.
	/// </summary>
	public float DirectionAngle(IgCoord other)
	{
		return Mathf.Atan2(other.col - col, other.row - row) * Mathf.Rad2Deg;
	}

	/// <summary>
	/// The bounding rectangle of the cells.
	/// </summary>
	public static void ZoneRectangle(IgCoord[] cells, out IgCoord min, out IgCoord max)
	{
		min = new IgCoord(int.MaxValue, int.MaxValue);
		max = new IgCoord(int.MinValue, int.MinValue);
		foreach (IgCoord c in cells)
		{
			min.row = Math.Min(min.row, c.row);
			min.col = Math.Min(min.col, c.col);
			max.row = Math.Max(max.row, c.row);
			max.col = Math.Max(max.col, c.col);
		}
	}

	public static IgCoord operator +(IgCoord a, IgCoord b)
	{
		return new IgCoord(a.row + b.row, a.col + b.col);
	}

	public static IgCoord operator -(IgCoord a, IgCoord b)
	{
		return new IgCoord(a.row - b.row, a.col - b.col);
	}

	public static bool operator ==(IgCoord a, IgCoord b)
	{
		return a.row == b.row && a.col == b.col;
	}

	public static bool operator !=(IgCoord a, IgCoord b)
	{
		return !(a == b);
	}

	public bool Equals(IgCoord other)
	{
		return this == other;
	}

	public override bool Equals(object obj)
	{
		return obj is IgCoord && this == (IgCoord)obj;
	}

	public override int GetHashCode()
	{
		return id;
	}

	public override string ToString()
	{
		return "(" + row + ", " + col + ")";
	}

	class CoordComparer : IEqualityComparer<IgCoord>
	{
		public bool Equals(IgCoord a, IgCoord b)
		{
			return a == b;
		}

		public int GetHashCode(IgCoord c)
		{
			return c.id;
		}
	}
}
