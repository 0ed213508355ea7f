using UnityEngine;

/// <summary>
/// Направление.
/// </summary>
public struct IgSideDesc
{
    /// <summary>
    /// Направление представленное в виде перечисления
    /// </summary>
    public readonly IgSide side;
    /// <summary>
    /// The constructor is private, so only the four static values exist. default(IgSideDesc) holds
    /// the enum's default value.
    /// </summary>
    private IgSideDesc(IgSide side) { this.side = side; }

    /// <summary>
    /// Север
    /// </summary>
    public static readonly IgSideDesc North = new IgSideDesc(IgSide.North);

    /// <summary>
    /// Восток
    /// </summary>
    public static readonly IgSideDesc East = new IgSideDesc(IgSide.East);

    /// <summary>
    /// Юг
    /// </summary>
    public static readonly IgSideDesc South = new IgSideDesc(IgSide.South);

    /// <summary>
    /// Запад
    /// </summary>
    public static readonly IgSideDesc West = new IgSideDesc(IgSide.West);

    /// <summary>
    /// Static initializers run in textual order. These tables must stay below North..West, or they
    /// would capture empty values.
    /// </summary>
    private static readonly IgSideDesc[] sides = new IgSideDesc[] { North, East, South, West };
    /// <summary>
    /// All tables are indexed by (int)side, in the order North, East, South, West. Opposite is
    /// index+2 mod 4, left is +3 and right is +1. For example, East gives West, North and South.
    /// </summary>
    private static readonly IgSideDesc[] opposites = new IgSideDesc[] { South, West, North, East };
    private static readonly IgSideDesc[] lefts = new IgSideDesc[] { West, North, East, South };
    private static readonly IgSideDesc[] rights = new IgSideDesc[] { East, South, West, North };

    /// <summary>
    /// Each pair is {col (X), row (Z)}. North steps +1 row and East steps +1 col.
    /// </summary>
    private static readonly int[,] indexOffsets = new int[4, 2] { { 0, 1 }, { 1, 0 }, { 0, -1 }, { -1, 0 } };
    /// <summary>
    /// Built from indexOffsets, which must stay above this field. X is col, Z is row and Y is 0.
    /// </summary>
    private static readonly Vector3[] directions = new Vector3[4]
    {
        new Vector3(indexOffsets[0, 0], 0, indexOffsets[0, 1]),
        new Vector3(indexOffsets[1, 0], 0, indexOffsets[1, 1]),
        new Vector3(indexOffsets[2, 0], 0, indexOffsets[2, 1]),
        new Vector3(indexOffsets[3, 0], 0, indexOffsets[3, 1]),
    };

    /// <summary>
    /// One bit per side, so they combine. For example, North|East is 3.
    /// </summary>
    private static readonly int[] masks = new int[] { 1, 2, 4, 8 };

    /// <summary>
    /// Получить направление по его типу
    /// </summary>
    public static IgSideDesc Get(IgSide side)
    {
        // A value outside 0..3 throws IndexOutOfRangeException.
        return sides[(int)side];
    }

    /// <summary>
    /// Смещение граней по X
    /// </summary>
    public int indexOffsetCol { get { return indexOffsets[(int)side, 0]; } }

    /// <summary>
    /// Смещение граней по Z
    /// </summary>
    public int indexOffsetRow { get { return indexOffsets[(int)side, 1]; } }

    /// <summary>
    /// Нормализованный вектор направления
    /// </summary>
    public Vector3 direction { get { return directions[(int)side]; } }

    /// <summary>
    /// Нормализованный вектор направления в двух измерениях
    /// </summary>
    public Vector2 direction2D { get { return IgUtils.To2D(direction); } }

    /// <summary>
    /// Противоположное направление
    /// </summary>
    public IgSideDesc opposite { get { return opposites[(int)side]; } }

    /// <summary>
    /// Левое направление
    /// </summary>
    public IgSideDesc left { get { return lefts[(int)side]; } }

    /// <summary>
    /// Правое направление
    /// </summary>
    public IgSideDesc right { get { return rights[(int)side]; } }

    /// <summary>
    /// Битовая маска Walls.
    /// </summary>
    public int mask { get { return masks[(int)side]; } }
}
