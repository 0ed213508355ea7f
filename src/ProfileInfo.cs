using System.Collections.Generic;

/// <summary>
/// What the current profile holds, for lists of the tags it can show.
/// </summary>
public class ProfileInfo
{
	public static readonly ProfileInfo instance = new ProfileInfo();

	/// <summary>
	/// Ids of all achievements.
	/// </summary>
	public IEnumerable<string> Achievements
	{
		get
		{
			IgAchievementsManager manager = IgSingletonClassic<IgAchievementsManager>.i;
			for (int i = 0; i < manager.allAchievementsCount; i++)
				yield return manager.GetId(i);
		}
	}
}
