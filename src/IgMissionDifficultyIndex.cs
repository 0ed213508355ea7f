/// <summary>
/// IgMissionDifficultyLim bounds difficulty from CASUAL to HARD. IgMissionDifficultyIndex maps a
/// difficulty to a zero-based index by subtracting CASUAL (-1), so CASUAL is 0, EASY 1 and HARD 3.
/// Count is 2 - (-1) + 1 = 4, and the reverse conversion adds -1 back.
/// </summary>
public class IgMissionDifficultyLim
{
	public static readonly IgMissionDifficulty min = IgMissionDifficulty.CASUAL;
	public static readonly IgMissionDifficulty max = IgMissionDifficulty.HARD;
}
public class IgMissionDifficultyIndex
{
	public IgMissionDifficultyIndex(int i) { idx = i; }
	
	public static readonly int Count = (int)IgMissionDifficultyLim.max - (int)IgMissionDifficultyLim.min + 1;
	private int idx;
	
	public override string ToString()			{ return idx.ToString(); }
	
	static public implicit operator int(IgMissionDifficultyIndex i) 					{ return i.idx; }
	static public explicit operator IgMissionDifficulty(IgMissionDifficultyIndex i)		{ return (IgMissionDifficulty)((int)i + (int)IgMissionDifficultyLim.min); }
	static public explicit operator IgMissionDifficultyIndex(IgMissionDifficulty d)		{ return new IgMissionDifficultyIndex((int)d - (int)IgMissionDifficultyLim.min); }
}
