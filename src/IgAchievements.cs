/*
 * Defines the game's built-in achievements, each a nested class derived from IgAchievement, most
 * of them tagged with an Achievement attribute number, whose constructor sets score, condition,
 * optional mask and icon. Each achievement's Points() computes current progress from shared
 * singletons: IgStats (its common, mission and turn records), IgPlayerProfile (money, shop stock,
 * purchases, unit upgrades) or IgDatabase (unit stats, skills, mission packs). Many achievements
 * are thin variants that reuse a parent's Points() or one of the static mission-counting helpers
 * at the top and change only the condition threshold. The abstract bases at the end hold the
 * shared counting logic; subclasses supply only an id string or list. Several bases resolve those
 * strings to numeric stats ids on the first Points() call and cache them in instance fields. Some
 * achievements override isAvailable to depend on an installed character, an installed mission pack
 * or an available shop item.
 */
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Container for predefined achievements.
/// </summary>
public class IgAchievements
{
	/// <summary>
	/// Code lists shared by several achievement groups. The same array serves as skill codes for
	/// IgSkillUsingAchievement, as purchase codes for IgItemsBoughtAchievement and as shop item
	/// codes for IgAccumulateItemsAchievement, so one edit here changes all three kinds of
	/// achievement for that item family.
	/// </summary>
	static readonly string[] medikits = {"i_medikit_1", "i_medikit_2", "i_medikit_3", "i_medikit_r"};
	static readonly string[] armorkits = {"i_armorshard", "i_armorshard_2"};
	static readonly string[] adrenaline = {"i_adrenaline"};
	static readonly string[] panacea = { "i_medkit_e" };
	static readonly string[] steelsuit = { "i_steelsuit" };

	/// <summary>
	/// Per-mission tally used only by PackCompleteCount, pairing a mission's stats id with how many
	/// completions have been counted for it so far.
	/// </summary>
	private struct MissionCount
	{
		/// <summary>
		/// Numeric stats id from IgStats.GetId, compared with MissionEntry.mission.
		/// </summary>
		public uint id;
		/// <summary>
		/// Running completions for this mission, never raised above the max passed to
		/// PackCompleteCount.
		/// </summary>
		public int count;
	}

	/// <summary>
	/// Get count of completed missions in selected difficulty.
	/// </summary>
	static int MissionCompleteCount( string id, IgMissionDifficulty dif )
	{
		// Delegates with perfect=false, so every victory counts whether or not the run was
		// perfect.
		return MissionCompleteCount(id, dif, false);
	}

	/// <summary>
	/// Get count of completed with perfect score missions in selected difficulty.
	/// </summary>
	static int MissionCompleteCount(string id, IgMissionDifficulty dif, bool perfect)
	{
		// Mission entries store numeric ids, so the string id is converted once before the scan.
		uint missionId = IgSingletonClassic<IgStats>.i.GetId(id);
		int count = 0;
		foreach (IgStats.MissionEntry ent in IgSingletonClassic<IgStats>.i.common.missions)
		{
			// The difficulty test is ">=" on the enum's integer value, so a victory recorded at a
			// higher difficulty value also counts toward a lower threshold.
			if (ent.victory && ent.difficulty >= (int)dif && ent.mission == missionId)
			{
				// When perfect is false the whole test passes; when it is true only entries
				// flagged perfect contribute.
				if (!perfect || ent.perfect)
				{
					// One entry can stand for several victories, so its count is added rather than
					// 1; entries with counts 2 and 1 give 3.
					count += ent.count;
				}
			}
		}
		return count;
	}

	/// <summary>
	/// Missions without heroes.
	/// </summary>
	static int MissionWithNoSurvivorsCount( IgMissionDifficulty dif )
	{
		int count = 0;
		// Holds the mission ids already counted, so each mission adds at most 1 even when several
		// victory entries exist for it, for example at different difficulties.
		uint[] missions = new uint[0];
		foreach (IgStats.MissionEntry ent in IgSingletonClassic<IgStats>.i.common.missions)
		{
			// Needs a victory with no surviving heroes at the given difficulty value or above;
			// tutorial-pack missions are excluded, and the IndexOf test skips missions already
			// counted.
			if (!ent.survivours && ent.victory && ent.difficulty >= (int) dif && ent.pack != (int) IgDatabase.MissionPack.Ident.TUTOR && System.Array.IndexOf(missions, ent.mission) == -1)
			{
				++count;
				// ArrayAppend takes the array by ref, so the seen list grows here for the next
				// entries' IndexOf check.
				IgUtils.ArrayAppend( ref missions, ent.mission );
			}
		}
		return count;
	}

	/// <summary>
	/// Count complete missions in pack for with selected difficulty.
	/// </summary>
	static int PackMissionsCompleteCount( IgDatabase.MissionPack.Ident pack, IgMissionDifficulty dif )
	{
		int count = 0;
		IgDatabase.MissionPack p = IgSingletonClassic<IgDatabase>.i.GetMissionPackByIdentificator(pack);
		if (p != null)
		{
			// Sized to the pack's mission count; the array both records which distinct missions
			// were counted and caps the result at that size.
			uint[] missions = new uint[p.missions.Length];
			foreach (IgStats.MissionEntry ent in IgSingletonClassic<IgStats>.i.common.missions)
			{
				// Pack membership is read from the entry's pack field, not from p.missions; the
				// IndexOf test keeps each mission to one point and count < missions.Length stops
				// at capacity. With five pack missions and victories on three of them, the result
				// is 3.
				if (ent.victory && ent.difficulty >= (int) dif && ent.pack == (int) p.ident && System.Array.IndexOf( missions, ent.mission ) == -1 && count < missions.Length)
				{
					// Stores the id and advances count together, so count is always the number of
					// filled slots.
					missions[count++] = ent.mission;
				}
			}
		}
		// An unknown pack identifier leaves p null and returns 0.
		return count;
	}

	/// <summary>
	/// Count selected or more times finished missions with selected difficulty. 
	/// <param name="max">Maximum counted completions per mission</param>
	/// </summary>
	static int PackCompleteCount( IgDatabase.MissionPack.Ident pack, IgMissionDifficulty dif, int max )
	{
		int count = 0;
		IgDatabase.MissionPack p = IgSingletonClassic<IgDatabase>.i.GetMissionPackByIdentificator(pack);
		if (p != null)
		{
			// One slot per mission in the pack's database order, so only missions listed in the
			// pack can earn completions.
			var counts = new MissionCount[p.missions.Length];
			for (int i = 0; i < p.missions.Length; ++i)
			{
				// Pack missions hold string idents; converting here lets the scan below compare
				// numbers.
				counts[i].id = IgSingletonClassic<IgStats>.i.GetId(p.missions[i].ident);
				counts[i].count = 0;
			}
			foreach (IgStats.MissionEntry ent in IgSingletonClassic<IgStats>.i.common.missions)
			{
				if (ent.victory && ent.difficulty >= (int) dif && ent.pack == (int) p.ident)
				{
					// Entries whose mission is not in the pack list give -1 and are ignored.
					int idx = System.Array.FindIndex(counts, x => x.id == ent.mission);
					// Once a mission has reached max, further entries for it add nothing.
					if (idx != -1 && counts[idx].count < max)
					{
						// Only the part of the entry that fits under the cap is added. With max 3,
						// entries of 2 and then 2 for the same mission add 2, then min(1, 2) = 1,
						// giving 3; a later entry adds 0.
						int left = max - counts[idx].count;
						int toAdd = UnityEngine.Mathf.Min(left, ent.count);
						counts[idx].count += toAdd;
						// The total is kept alongside the per-mission counts, so it is the sum of
						// capped counts; with max 3 it can reach 15 only when five missions each
						// have three completions.
						count += toAdd;
					}
				}
			}
		}
		return count;
	}

	#region Pack KNDR

	[Achievement(0)]
	public class NEWBIE : IgAchievement
	{
		public NEWBIE()
		{
			score = 0;
			condition = 1;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			// Uses the first mission of the tutorial pack; if the database has none, Points stays
			// 0.
			IgDatabase.Mission tutor = IgSingletonClassic<IgDatabase>.i.GetMissionByIndex(IgDatabase.MissionPack.Ident.TUTOR, 0);
			if (tutor != null)
			{
				uint tutorId = IgSingletonClassic<IgStats>.i.GetId(tutor.ident);
				// Any single victory entry for that mission gives 1, matching condition 1.
				return IgSingletonClassic<IgStats>.i.common.missions.Any(e => e.mission == tutorId && e.victory) ? 1 : 0;
			}
			return 0;
		}
	}

	[Achievement(1)]
	public class SECCESSFUL_RESCUE : IgAchievement
	{
		public SECCESSFUL_RESCUE()
		{
			score = 0;
			condition = 3;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			// Each of the three tutorial ids adds at most 1, so the maximum of 3 equals the
			// condition.
			int res = 0;
			// Tutor missions.
			foreach (string id in new[] { "tutor", "tutor_a", "tutor_b" })
			{
				// Any victory entry for the id scores it, whatever its count or difficulty.
				uint missionId = IgSingletonClassic<IgStats>.i.GetId(id);
				if (IgSingletonClassic<IgStats>.i.common.missions.Any(e => e.mission == missionId && e.victory))
				{
					++res;
				}
			}
			return res;
		}
	}

	[Achievement(2)]
	public class ETERNAL_STUDENT : IgAchievement
	{
		public ETERNAL_STUDENT()
		{
			score = 0;
			condition = 3;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			int count = 0;
			// Tutor missions.
			IgDatabase.Mission tutor = IgSingletonClassic<IgDatabase>.i.GetMissionByIndex(IgDatabase.MissionPack.Ident.TUTOR, 0);
			if (tutor != null)
			{
				// Unlike SECCESSFUL_RESCUE, this sums repeat completions of the first tutorial
				// mission, so three wins of it reach the condition.
				uint tutorId = IgSingletonClassic<IgStats>.i.GetId(tutor.ident);
				foreach (IgStats.MissionEntry ent in IgSingletonClassic<IgStats>.i.common.missions)
				{
					if (ent.mission == tutorId && ent.victory)
					{
						count += ent.count;
					}
				}
			}
			return count;
		}
	}

	[Achievement(3)]
	public class ONLY_THE_BEGINNING : IgAchievement
	{
		public ONLY_THE_BEGINNING()
		{
			score = 0;
			condition = 1;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			// Each entry's numeric mission id is turned back into its string to ask the database
			// whether it is a tutorial; any non-tutorial victory gives 1.
			return IgSingletonClassic<IgStats>.i.common.missions.Any(e => !IgSingletonClassic<IgDatabase>.i.IsTutorialMission( IgSingletonClassic<IgStats>.i.GetIdString( e.mission ) ) && e.victory) ? 1 : 0;
		}
	}

	[Achievement(4)]
	public class REACH_TO_THE_STARS : IgAchievement
	{
		public REACH_TO_THE_STARS()
		{
			score = 0;
			condition = 5;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			// Distinct KNDR missions won at EASY or a higher difficulty value; the condition of 5
			// needs five different missions.
			return IgAchievements.PackMissionsCompleteCount( IgDatabase.MissionPack.Ident.KNDR, IgMissionDifficulty.EASY );
		}
	}

	[Achievement(5)]
	public class FALLING_STAR : IgAchievement
	{
		public FALLING_STAR()
		{
			score = 4;
			condition = 5;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			return IgAchievements.PackMissionsCompleteCount( IgDatabase.MissionPack.Ident.KNDR, IgMissionDifficulty.NORMAL );
		}
	}

	[Achievement(6)]
	public class CRUSHED_DREAMS : IgAchievement
	{
		public CRUSHED_DREAMS()
		{
			score = 6;
			condition = 5;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			return IgAchievements.PackMissionsCompleteCount( IgDatabase.MissionPack.Ident.KNDR, IgMissionDifficulty.HARD );
		}
	}

	[Achievement(7)]
	public class SOUTH_KOREAN_AGENT : IgAchievement
	{
		public SOUTH_KOREAN_AGENT()
		{
			score = 0;
			condition = 15;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			// Completions beyond three per mission do not count, so reaching 15 needs breadth as
			// well as repetition.
			return IgAchievements.PackCompleteCount( IgDatabase.MissionPack.Ident.KNDR, IgMissionDifficulty.EASY, 3 );
		}
	}

	[Achievement(8)]
	public class SCIENCE_HATER : IgAchievement
	{
		public SCIENCE_HATER()
		{
			score = 0;
			condition = 3;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			// Sums every victory of kndr5 at EASY or higher, so three wins of the same mission are
			// enough.
			return IgAchievements.MissionCompleteCount("kndr5", IgMissionDifficulty.EASY);
		}
	}

	[Achievement(9)]
	public class BANE_EVIL_GENIUS : IgAchievement
	{
		public BANE_EVIL_GENIUS()
		{
			score = 4;
			condition = 3;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			return IgAchievements.MissionCompleteCount("kndr5", IgMissionDifficulty.NORMAL);
		}
	}

	[Achievement(10)]
	public class NIGHTMARE_DR_FU_CHONG : IgAchievement
	{
		public NIGHTMARE_DR_FU_CHONG()
		{
			score = 6;
			condition = 3;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			return IgAchievements.MissionCompleteCount("kndr5", IgMissionDifficulty.HARD);
		}
	}

	#endregion

	#region Pack MEX

	[Achievement(14)]
	public class CRIME_FIGHTER : IgAchievement
	{
		public CRIME_FIGHTER()
		{
			score = 0;
			condition = 5;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			return IgAchievements.PackMissionsCompleteCount( IgDatabase.MissionPack.Ident.MEX, IgMissionDifficulty.EASY );
		}
	}

	[Achievement(15)]
	public class ENEMY_OF_DRUG_MAFIA : IgAchievement
	{
		public ENEMY_OF_DRUG_MAFIA()
		{
			score = 0;
			condition = 5;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			return IgAchievements.PackMissionsCompleteCount( IgDatabase.MissionPack.Ident.MEX, IgMissionDifficulty.NORMAL );
		}
	}

	[Achievement(16)]
	public class EL_ZORRO : IgAchievement
	{
		public EL_ZORRO()
		{
			score = 4;
			condition = 5;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			return IgAchievements.PackMissionsCompleteCount( IgDatabase.MissionPack.Ident.MEX, IgMissionDifficulty.HARD );
		}
	}

	[Achievement(17)]
	public class AGENT_DEA : IgAchievement
	{
		public AGENT_DEA()
		{
			score = 0;
			condition = 15;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			return IgAchievements.PackCompleteCount( IgDatabase.MissionPack.Ident.MEX, IgMissionDifficulty.EASY, 3 );
		}
	}

	[Achievement(18)]
	public class BANE_DRUG_LORDS : IgAchievement
	{
		public BANE_DRUG_LORDS()
		{
			score = 0;
			condition = 3;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}
		public override int Points()
		{
			return IgAchievements.MissionCompleteCount("mex5", IgMissionDifficulty.EASY);
		}
	}

	[Achievement(19)]
	public class KING_OF_PETROL_STATION : IgAchievement
	{
		public KING_OF_PETROL_STATION()
		{
			score = 4;
			condition = 3;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}
		public override int Points()
		{
			return IgAchievements.MissionCompleteCount("mex5", IgMissionDifficulty.NORMAL);
		}
	}

	[Achievement(20)]
	public class DESTROYER_OF_EVIL_CLOWNS : IgAchievement
	{
		public DESTROYER_OF_EVIL_CLOWNS()
		{
			score = 6;
			condition = 3;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}
		public override int Points()
		{
			return IgAchievements.MissionCompleteCount("mex5", IgMissionDifficulty.HARD);
		}
	}

	#endregion

	#region Pack MAS

	[Achievement(21)]
	public class BOSS_QUARTER : IgAchievement
	{
		public BOSS_QUARTER()
		{
			score = 6;
			condition = 3;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}
		public override int Points()
		{
			// Counts victories of mex3 at any difficulty value from EASY up.
			return IgAchievements.MissionCompleteCount("mex3", IgMissionDifficulty.EASY);
		}
	}

	#endregion

	#region Misc missions

	[Achievement(25)]
	public class ROT : IgAchievement
	{
		public ROT()
		{
			score = 0;
			condition = 5;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			// Reads the stored defeat series value directly; no counting happens here.
			return IgSingletonClassic<IgStats>.i.common.defeatSeries;
		}
	}

	[Achievement(26)]
	public class WALK_WITH_THE_CONSEQUENCES : IgAchievement
	{
		public WALK_WITH_THE_CONSEQUENCES()
		{
			score = 0;
			condition = 8;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}
		public override int Points()
		{
			// Distinct non-tutorial missions won without surviving heroes at EASY or above.
			return IgAchievements.MissionWithNoSurvivorsCount( IgMissionDifficulty.EASY );
		}
	}

	[Achievement(27)]
	public class LIQUIDATORS : IgAchievement
	{
		public LIQUIDATORS()
		{
			score = 4;
			condition = 8;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}
		public override int Points()
		{
			return IgAchievements.MissionWithNoSurvivorsCount( IgMissionDifficulty.NORMAL );
		}
	}

	[Achievement(28)]
	public class LIKE_A_STORM : IgAchievement
	{
		public LIKE_A_STORM()
		{
			score = 6;
			condition = 8;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}
		public override int Points()
		{
			return IgAchievements.MissionWithNoSurvivorsCount( IgMissionDifficulty.HARD );
		}
	}

	#endregion

	#region Complete challenges

	[Achievement(29)]
	public class OF_ALL_TRADES : IgAchievement
	{
		public OF_ALL_TRADES()
		{
			score = 5;
			condition = 30;
			icon = Icon.Challenge;
		}

		public override int Points()
		{
			// These three challenge achievements share the same points source and differ only in
			// score and threshold.
			return IgSingletonClassic<IgPlayerProfile>.i.completeChallengesCount;
		}
	}

	[Achievement(30)]
	public class ALL_ROUND_CRAFTSMAN : IgAchievement
	{
		public ALL_ROUND_CRAFTSMAN()
		{
			score = 7;
			condition = 60;
			icon = Icon.Challenge;
		}

		public override int Points()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.completeChallengesCount;
		}
	}

	[Achievement(31)]
	public class NOTHING_IMPOSSIBLE : IgAchievement
	{
		public NOTHING_IMPOSSIBLE()
		{
			score = 9;
			condition = 90;
			icon = Icon.Challenge;
		}
		
		public override int Points()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.completeChallengesCount;
		}
	}

	#endregion

	#region KNDR

	[Achievement(32)]
	public class HARSH_WORKOUT : IgAchievement
	{
		public HARSH_WORKOUT()
		{
			score = 4;
			condition = 1;
			icon = Icon.Ally;
		}

		public override int Points()
		{
			// Gives 1 once the unit's UnitUpgradeCap is greater than 1; a cap of exactly 1 still
			// gives 0.
			return IgSingletonClassic<IgPlayerProfile>.i.GetUnitInfo("CHA_Assault_1").upgrades.UnitUpgradeCap > 1 ? 1 : 0;
		}
	}

	[Achievement(32)]
	public class STEEPER_THAN_NAVY_SEALS : IgAchievement
	{
		public STEEPER_THAN_NAVY_SEALS()
		{
			score = 0;
			condition = 1;
			icon = Icon.Ally;
		}

		public override int Points()
		{
			// Both the body and the weapon purchase are required; if either is missing the result
			// is 0.
			return IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed("body_cha_assault_1_2") && IgSingletonClassic<IgPlayerProfile>.instance.AmmunitionWasBuyed("weapon_cha_assault_1_2") ? 1 : 0;
		}
	}

	[Achievement(33)]
	public class CIGARS_AND_WINE : IgAchievement
	{
		public CIGARS_AND_WINE()
		{
			score = 4;
			condition = 1;
			icon = Icon.Ally;
		}

		public override int Points()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.GetUnitInfo("CHA_Grenade_1").upgrades.UnitUpgradeCap > 1 ? 1 : 0;
		}
	}

	[Achievement(33)]
	public class STEEPER_THAN_FOREIGN_LEGION : IgAchievement
	{
		public STEEPER_THAN_FOREIGN_LEGION()
		{
			score = 0;
			condition = 1;
			icon = Icon.Ally;
		}

		public override int Points()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed("body_cha_grenade_1_2") && IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed("weapon_cha_grenade_1_2") ? 1 : 0;
		}
	}

	[Achievement(34)]
	public class LENGTHY_MEDITATION : IgAchievement
	{
		public LENGTHY_MEDITATION()
		{
			score = 4;
			condition = 1;
			icon = Icon.Ally;
		}

		public override int Points()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.GetUnitInfo("CHA_Machinegun_1").upgrades.UnitUpgradeCap > 1 ? 1 : 0;
		}
	}

	[Achievement(34)]
	public class STEEPER_THAN_KUTEI : IgAchievement
	{
		public STEEPER_THAN_KUTEI()
		{
			score = 0;
			condition = 1;
			icon = Icon.Ally;
		}

		public override int Points()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed("body_cha_machinegun_1_2") && IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed("weapon_cha_machinegun_1_2") ? 1 : 0;
		}
	}

	[Achievement(35)]
	public class JOGGING : IgAchievement
	{
		public JOGGING()
		{
			score = 4;
			condition = 1;
			icon = Icon.Ally;
		}

		public override int Points()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.GetUnitInfo("CHA_Scout_1").upgrades.UnitUpgradeCap > 1 ? 1 : 0;
		}
	}

	[Achievement(35)]
	public class STEEPER_THAN_MI6 : IgAchievement
	{
		public STEEPER_THAN_MI6()
		{
			score = 0;
			condition = 1;
			icon = Icon.Ally;
		}

		public override int Points()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed("body_cha_scout_1_2") && IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed("weapon_cha_scout_1_2") ? 1 : 0;
		}
	}

	[Achievement(36)]
	public class QUITE_SOFT_DRUGS : IgAchievement
	{
		public QUITE_SOFT_DRUGS()
		{
			score = 4;
			condition = 1;
			icon = Icon.Ally;
		}

		public override int Points()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.GetUnitInfo("CHA_Sniper_1").upgrades.UnitUpgradeCap > 1 ? 1 : 0;
		}
	}

	[Achievement(36)]
	public class THE_COOLEST_RASTAFARI : IgAchievement
	{
		public THE_COOLEST_RASTAFARI()
		{
			score = 0;
			condition = 1;
			icon = Icon.Ally;
		}

		public override int Points()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed("body_cha_sniper_1_2") && IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed("weapon_cha_sniper_1_2") ? 1 : 0;
		}
	}

	#endregion

	#region MEX

	[Achievement(37)]
	public class FURTHER_TRAINING : IgAchievement
	{
		public FURTHER_TRAINING()
		{
			score = 4;
			condition = 1;
			icon = Icon.Ally;
		}

		public override int Points()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.GetUnitInfo("CHA_Scout_2").upgrades.UnitUpgradeCap > 1 ? 1 : 0;
		}

		public override bool isAvailable()
		{
			// Hidden unless this character is installed in the profile, even though Points could
			// be evaluated.
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Scout_2");
		}
	}

	[Achievement(37)]
	public class STEEPER_THAN_CSIS : IgAchievement
	{
		public STEEPER_THAN_CSIS()
		{
			score = 0;
			condition = 1;
			icon = Icon.Ally;
		}

		public override int Points()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed("body_cha_scout_2_2") && IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed("weapon_cha_scout_2_2") ? 1 : 0;
		}

		public override bool isAvailable()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Scout_2");
		}
	}

	[Achievement(38)]
	public class LOTS_OF_METAL : IgAchievement
	{
		public LOTS_OF_METAL()
		{
			score = 4;
			condition = 1;
			icon = Icon.Ally;
		}

		public override int Points()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.GetUnitInfo("CHA_Machinegun_2").upgrades.UnitUpgradeCap > 1 ? 1 : 0;
		}

		public override bool isAvailable()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Machinegun_2");
		}
	}

	[Achievement(38)]
	public class STEEPER_THAN_SWAT : IgAchievement
	{
		public STEEPER_THAN_SWAT()
		{
			score = 0;
			condition = 1;
			icon = Icon.Ally;
		}

		public override int Points()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed("body_cha_machinegun_2_2") && IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed("weapon_cha_machinegun_2_2") ? 1 : 0;
		}

		public override bool isAvailable()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Machinegun_2");
		}
	}

	#endregion

	[Achievement(39)]
	public class RAMBO : IgAchievement
	{
		public RAMBO()
		{
			score = 0;
			condition = 1;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			// A victory with team == 1 on a non-tutorial mission; tutorial wins are filtered
			// through the id-to-string round trip.
			return IgSingletonClassic<IgStats>.i.common.missions.Any( e => e.victory && e.team == 1 && !IgSingletonClassic<IgDatabase>.i.IsTutorialMission( IgSingletonClassic<IgStats>.i.GetIdString( e.mission ) ) ) ? 1 : 0;
		}
	}

	[Achievement(40)]
	public class TERMINATOR : IgAchievement
	{
		public TERMINATOR()
		{
			score = 4;
			condition = 1;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			// Unlike RAMBO this has no tutorial filter and instead needs the entry's boss flag.
			return IgSingletonClassic<IgStats>.i.common.missions.Any(e => e.victory && e.team == 1 && e.boss) ? 1 : 0;
		}
	}

	[Achievement(41)]
	public class TEAM : IgAchievement
	{
		/// <summary>
		/// Stats ids for the five units below, resolved on the first Points call and kept for this
		/// instance.
		/// </summary>
		uint[] _units;

		public TEAM()
		{
			score = 0;
			condition = 5;
			icon = Icon.Mission;
		}

		static readonly string[] units = { "CHA_Sniper_1", "CHA_Scout_1", "CHA_Assault_1", "CHA_Grenade_1", "CHA_Machinegun_1" };

		public override int Points()
		{
			IgStats stats = IgSingletonClassic<IgStats>.i;
			if (_units == null)
			{
				// AddId is used instead of GetId, so the ids are registered in IgStats if they
				// were not already known.
				_units = units.Select(x => stats.AddId(x)).ToArray();
			}
			// Counts team records for the listed units with at least one mission, so the maximum
			// is five, matching the condition.
			return stats.common.team.Count(x => _units.Contains(x.id) && x.missions > 0);
		}
	}

	[Achievement(49)]
	public class SPECIAL_FORCES : IgAchievement
	{
		public SPECIAL_FORCES()
		{
			score = 4;
			condition = 10;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

		public override int Points()
		{
			// Sum of distinct EASY-or-above wins across two packs; each pack adds at most its own
			// mission count.
			return IgAchievements.PackMissionsCompleteCount( IgDatabase.MissionPack.Ident.MEX, IgMissionDifficulty.EASY ) + IgAchievements.PackMissionsCompleteCount( IgDatabase.MissionPack.Ident.KNDR, IgMissionDifficulty.EASY );
		}
	}

	[Achievement(51)]
	public class KAMIKAZE : IgAchievement
	{
		public KAMIKAZE()
		{
			score = 0;
			condition = 100;
			mask = IgStats.EntryType.Damage;
		}

		public override int Points()
		{
			// Running total of armor lost, read directly from the stats.
			return IgSingletonClassic<IgStats>.i.common.armorLost;
		}
	}

	[Achievement(52)]
	public class MARTYRS : IgAchievement
	{
		public MARTYRS()
		{
			score = 0;
			condition = 1000;
			mask = IgStats.EntryType.Damage;
		}

		public override int Points()
		{
			// Running total of hit points lost.
			return IgSingletonClassic<IgStats>.i.common.hpLost;
		}
	}

	[Achievement(53)]
	public class LOSS_OF_INNOCENCE : IgAchievement
	{
		public LOSS_OF_INNOCENCE()
		{
			score = 0;
			condition = 1;
			mask = IgStats.EntryType.Death;
		}

		public override int Points()
		{
			// A Team1 victim only counts when the database classes its unit id as an ally; 1 on
			// the first such death.
			return IgSingletonClassic<IgStats>.i.common.deaths.Any(x => x.victimSide == IgUnit.Side.Team1 && IgDatabase.IsUnitAlly(IgSingletonClassic<IgStats>.i.GetIdString(x.victim))) ? 1 : 0;
		}
	}

	[Achievement(54)]
	public class TEAM_OF_SUICIDE : IgAchievement
	{
		public TEAM_OF_SUICIDE()
		{
			score = 0;
			condition = 50;
			mask = IgStats.EntryType.Death;
		}

		public override int Points()
		{
			int res = 0;
			foreach (IgStats.DeathEntry ent in IgSingletonClassic<IgStats>.i.common.deaths)
			{
				if (ent.victimSide == IgUnit.Side.Team1 && IgDatabase.IsUnitAlly(IgSingletonClassic<IgStats>.i.GetIdString(ent.victim)))
				{
					// Sums every such allied death, using each entry's count.
					res += ent.count;
				}
			}
			return res;
		}
	}

	#region Kills

	[Achievement(62)]
	public class FIRST_BLOOD : IgAchievement
	{
		public FIRST_BLOOD()
		{
			score = 0;
			condition = 1;
			mask = IgStats.EntryType.Death;
			icon = Icon.Enemy;
		}

		public override int Points()
		{
			// Any enemy (Team2) death at all gives 1.
			return IgSingletonClassic<IgStats>.i.common.deaths.Any(x => x.victimSide == IgUnit.Side.Team2) ? 1 : 0;
		}
	}

	[Achievement(63)]
	public class BUTCHER : IgAchievement
	{
		public BUTCHER()
		{
			score = 4;
			condition = 200;
			mask = IgStats.EntryType.Death;
			icon = Icon.Enemy;
		}

		public override int Points()
		{
			int res = 0;
			foreach (IgStats.DeathEntry ent in IgSingletonClassic<IgStats>.i.common.deaths)
			{
				if (ent.victimSide == IgUnit.Side.Team2)
				{
					// Sums all Team2 deaths regardless of killer or skill.
					res += ent.count;
				}
			}
			return res;
		}
	}

	/// <summary>
	/// Inherits BUTCHER's Points, so only the score and threshold differ.
	/// </summary>
	[Achievement(64)]
	public class ANGEL_OF_DEATH : IgAchievements.BUTCHER
	{
		public ANGEL_OF_DEATH()
		{
			score = 7;
			condition = 300;
			mask = IgStats.EntryType.Death;
			icon = Icon.Enemy;
		}
	}

	#endregion

	#region Skills

	/// <summary>
	/// The skill list comes from the shared medikits array; counting and availability live in
	/// IgSkillUsingAchievement.
	/// </summary>
	[Achievement(65)]
	public class ADHESIVE_PLASTER : IgAchievements.IgSkillUsingAchievement
	{
		public ADHESIVE_PLASTER()
		{
			score = 0;
			condition = 1;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Item;
		}

		protected override string[] skills { get { return IgAchievements.medikits; } }
	}

	/// <summary>
	/// Inherits ADHESIVE_PLASTER's skill list, so it counts the same uses against a higher
	/// threshold.
	/// </summary>
	[Achievement(66)]
	public class BASICS_OF_FIRST_AID : IgAchievements.ADHESIVE_PLASTER
	{
		public BASICS_OF_FIRST_AID()
		{
			score = 0;
			condition = 15;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Item;
		}
	}

	[Achievement(67)]
	public class FILD_SURGERY : IgAchievements.ADHESIVE_PLASTER
	{
		public FILD_SURGERY()
		{
			score = 5;
			condition = 30;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Item;
		}
	}

	[Achievement(68)]
	public class SCOTCH_TAPE : IgAchievements.IgSkillUsingAchievement
	{
		public SCOTCH_TAPE()
		{
			score = 0;
			condition = 1;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Item;
		}

		protected override string[] skills { get { return IgAchievements.armorkits; } }
	}

	[Achievement(69)]
	public class BASICS_OF_REPAIR : IgAchievements.SCOTCH_TAPE
	{
		public BASICS_OF_REPAIR()
		{
			score = 0;
			condition = 15;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Item;
		}
	}

	[Achievement(70)]
	public class REPAIRS_UNDER_FIRE : IgAchievements.SCOTCH_TAPE
	{
		public REPAIRS_UNDER_FIRE()
		{
			score = 5;
			condition = 30;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Item;
		}
	}

	[Achievement(71)]
	public class FIRST_TIME : IgAchievements.IgSkillUsingAchievement
	{
		public FIRST_TIME()
		{
			score = 0;
			condition = 1;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Item;
		}

		protected override string[] skills { get { return IgAchievements.adrenaline; } }
	}

	[Achievement(72)]
	public class THUMBSUCKER : IgAchievements.FIRST_TIME
	{
		public THUMBSUCKER()
		{
			score = 0;
			condition = 15;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Item;
		}
	}

	[Achievement(73)]
	public class INFINITE_ENERGY : IgAchievements.FIRST_TIME
	{
		public INFINITE_ENERGY()
		{
			score = 5;
			condition = 30;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Item;
		}
	}

	#endregion

	#region Moving

	[Achievement(75)]
	public class GRAND_TOUR : IgAchievement
	{
		public GRAND_TOUR()
		{
			score = 0;
			condition = 500;
			mask = IgStats.EntryType.Move;
		}

		public override int Points()
		{
			// Accumulated step count from the stats.
			return IgSingletonClassic<IgStats>.i.common.steps;
		}
	}

	[Achievement(76)]
	public class PATH_UP_TO_THE_MOON : IgAchievements.GRAND_TOUR
	{
		public PATH_UP_TO_THE_MOON()
		{
			score = 4;
			condition = 1000;
			mask = IgStats.EntryType.Move;
		}
	}

	#endregion

	#region Money and shopping

	[Achievement(77)]
	public class SHOPPING : IgAchievement
	{
		public SHOPPING()
		{
			score = 0;
			condition = 10;
			mask = IgStats.EntryType.ItemPurchase;
			icon = Icon.Item;
		}

		public override int Points()
		{
			int res = 0;
			// Every purchase of any item counts, each entry weighted by its count.
			foreach (IgStats.ItemPurchaseEntry ent in IgSingletonClassic<IgStats>.i.common.boughtItems) 
			{
				res += ent.count;
			}
			return res;
		}
	}

	[Achievement(78)]
	public class SPARE_MONEY : IgAchievements.SHOPPING
	{
		public SPARE_MONEY()
		{
			score = 0;
			condition = 30;
			mask = IgStats.EntryType.ItemPurchase;
		}
	}

	[Achievement(79)]
	public class SPENDTHRIFT : IgAchievements.SHOPPING
	{
		public SPENDTHRIFT()
		{
			score = 5;
			condition = 90;
			mask = IgStats.EntryType.ItemPurchase;
		}
	}

	[Achievement(80)]
	public class HOSPITAL_SUPPLIER : IgAchievements.IgItemsBoughtAchievement
	{
		public HOSPITAL_SUPPLIER()
		{
			score = 0;
			condition = 25;
			mask = IgStats.EntryType.ItemPurchase;
		}

		protected override string[] items { get { return IgAchievements.medikits; } }
	}

	[Achievement(81)]
	public class CHIEF_WORKSHOP : IgAchievements.IgItemsBoughtAchievement
	{
		public CHIEF_WORKSHOP()
		{
			score = 0;
			condition = 25;
			mask = IgStats.EntryType.ItemPurchase;
		}

		protected override string[] items { get { return IgAchievements.armorkits; } }
	}

	[Achievement(82)]
	public class ENERGIZER : IgAchievements.IgItemsBoughtAchievement
	{
		public ENERGIZER()
		{
			score = 0;
			condition = 25;
			mask = IgStats.EntryType.ItemPurchase;
		}

		protected override string[] items { get { return IgAchievements.adrenaline; } }
	}

	/// <summary>
	/// Counts items currently held in the profile's shop stock, not purchases.
	/// </summary>
	[Achievement(83)]
	public class HOSPITAL_AT_HOME : IgAchievements.IgAccumulateItemsAchievement
	{
		public HOSPITAL_AT_HOME()
		{
			score = 0;
			condition = 10;
		}

		protected override string[] items { get { return IgAchievements.medikits; } }
	}

	[Achievement(84)]
	public class REPAIR_GARAGE : IgAchievements.IgAccumulateItemsAchievement
	{
		public REPAIR_GARAGE()
		{
			score = 0;
			condition = 10;
		}

		protected override string[] items { get { return IgAchievements.armorkits; } }
	}

	[Achievement(85)]
	public class READY_TO_PARTY : IgAchievements.IgAccumulateItemsAchievement
	{
		public READY_TO_PARTY()
		{
			score = 0;
			condition = 10;
		}

		protected override string[] items { get { return IgAchievements.adrenaline; } }
	}

	[Achievement(86)]
	public class READY_BY_END_OF_THE_WORLD : IgAchievement
	{
		public READY_BY_END_OF_THE_WORLD()
		{
			score = 0;
			condition = 30;
			icon = Icon.Item;
		}

		public override int Points()
		{
			int medecine = 0;
			foreach (string item in IgAchievements.medikits)
			{
				// Sums the stock of every medikit code.
				medecine += IgSingletonClassic<IgPlayerProfile>.i.GetShopItemCount(item);
			}
			int armor = 0;
			foreach (string item in IgAchievements.armorkits)
			{
				armor += IgSingletonClassic<IgPlayerProfile>.i.GetShopItemCount(item);
			}
			int energy = 0;
			foreach (string item in IgAchievements.adrenaline)
			{
				energy += IgSingletonClassic<IgPlayerProfile>.i.GetShopItemCount(item);
			}
			// Each category is capped at 10 so the maximum equals the condition of 30. With 14
			// medikits, 3 armor shards and 10 adrenaline the result is 10 + 3 + 10 = 23.
			return UnityEngine.Mathf.Min(medecine, 10) + UnityEngine.Mathf.Min(armor, 10) + UnityEngine.Mathf.Min(energy, 10);
		}
	}

	#endregion

	#region Chests

	[Achievement(90)]
	public class MERRY_CHRISTMAS : IgAchievement
	{
		public MERRY_CHRISTMAS()
		{
			score = 0;
			condition = 1;
			icon = Icon.Item;
		}

		public override int Points()
		{
			// Total chests opened; PLODDER and the others below reuse this with larger thresholds.
			return IgSingletonClassic<IgStats>.i.common.chestsOpened;
		}
	}

	[Achievement(91)]
	public class PLODDER : IgAchievements.MERRY_CHRISTMAS
	{
		public PLODDER()
		{
			score = 0;
			condition = 50;
		}
	}

	[Achievement(92)]
	public class IN_SEARCH_OF_MIRACLE : IgAchievements.MERRY_CHRISTMAS
	{
		public IN_SEARCH_OF_MIRACLE()
		{
			score = 5;  
			condition = 100;
		}
	}

	[Achievement(93)]
	public class MANIACAL : IgAchievements.MERRY_CHRISTMAS
	{
		public MANIACAL()
		{
			score = 7;  
			condition = 150;
		}
	}

	#endregion

	#region Wealth

	[Achievement(102)]
	public class POCKET_MANEY : IgAchievement
	{
		public POCKET_MANEY()
		{
			score = 4;
			condition = 100000;
		}

		public override int Points()
		{
			// Current money in the profile, so spending lowers progress.
			return IgSingletonClassic<IgPlayerProfile>.i.money;
		}
	}

	[Achievement(103)]
	public class SCROOGE : IgAchievements.POCKET_MANEY
	{
		public SCROOGE()
		{
			score = 5;
			condition = 500000;
		}
	}

	#endregion

	#region Time

	[Achievement(107)]
	public class FAN : IgAchievement
	{
		public FAN()
		{
			score = 5;
			condition = 240;
		}

		public override int Points()
		{
			// Total turns recorded in the stats.
			return IgSingletonClassic<IgStats>.i.common.turns;
		}
	}

	[Achievement(108)]
	public class FOLLOWER : IgAchievements.FAN
	{
		public FOLLOWER()
		{
			score = 9;  
			condition = 480;
		}
	}

	#endregion

	[Achievement(109)]
	public class UNIVERSAL_SOLDIER : IgAchievements.IgUnitKillsAchievement
	{
		public UNIVERSAL_SOLDIER()
		{
			score = 0;
			condition = 50;
			mask = IgStats.EntryType.Death;
		}
		/// <summary>
		/// The two achievements for this unit differ only in threshold; both count enemy kills made
		/// by this unit id.
		/// </summary>
		protected override string unitId { get { return "CHA_Assault_1"; } }
	}

	[Achievement(110)]
	public class PERFECT_STORMTROOPER : IgAchievements.IgUnitKillsAchievement
	{
		public PERFECT_STORMTROOPER()
		{
			score = 5;
			condition = 100;
			mask = IgStats.EntryType.Death;
		}
		protected override string unitId { get { return "CHA_Assault_1"; } }
	}

	[Achievement(111)]
	public class MACHETE : IgAchievements.IgSkillUseAchievement
	{
		public MACHETE()
		{
			score = 4;
			condition = 50;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		/// <summary>
		/// Counted by IgSkillUseAchievement across all sides, not only the player's.
		/// </summary>
		protected override string skillId { get { return "s_knife"; } }
	}

	[Achievement(112)]
	public class SANDMAN : IgAchievements.IgSkillUseAchievement
	{
		public SANDMAN()
		{
			score = 8;
			condition = 100;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		protected override string skillId { get { return "s_knife"; } }
	}

	[Achievement(113)]
	public class ARMORSMITH : IgAchievements.IgSkillUseAchievement
	{
		public ARMORSMITH()
		{
			score = 0;
			condition = 50;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Ally;
		}
		protected override string skillId { get { return "s_guardian"; } }
	}

	[Achievement(114)]
	public class CUSTODIAN : IgAchievements.IgSkillUseAchievement
	{
		public CUSTODIAN()
		{
			score = 4;
			condition = 100;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Ally;
		}
		protected override string skillId { get { return "s_guardian"; } }
	}

	[Achievement(115)]
	public class GRENADE_POWER : IgAchievements.IgUnitKillsAchievement
	{
		public GRENADE_POWER()
		{
			score = 0;
			condition = 50;
			mask = IgStats.EntryType.Death;
		}
		protected override string unitId { get { return "CHA_Grenade_1"; } }
	}

	[Achievement(116)]
	public class LORD_OF_BOMBS : IgAchievements.IgUnitKillsAchievement
	{
		public LORD_OF_BOMBS()
		{
			score = 5;
			condition = 100;
			mask = IgStats.EntryType.Death;
		}
		protected override string unitId { get { return "CHA_Grenade_1"; } }
	}

	[Achievement(117)]
	public class BOOM : IgAchievements.IgSkillUseAchievement
	{
		public BOOM()
		{
			score = 4;
			condition = 50;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		protected override string skillId { get { return "s_grenade"; } }
	}

	[Achievement(118)]
	public class HOLY_GRENADE : IgAchievements.IgSkillUseAchievement
	{
		public HOLY_GRENADE()
		{
			score = 8;
			condition = 100;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		protected override string skillId { get { return "s_grenade"; } }
	}

	[Achievement(119)]
	public class MINER : IgAchievements.IgSkillUseAchievement
	{
		public MINER()
		{
			score = 0;
			condition = 50;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		protected override string skillId { get { return "s_landmine"; } }
	}

	[Achievement(120)]
	public class MASTER_BLASTER : IgAchievements.IgSkillUseAchievement
	{
		public MASTER_BLASTER()
		{
			score = 4;
			condition = 100;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		protected override string skillId { get { return "s_landmine"; } }
	}

	[Achievement(121)]
	public class MACHINEGUNNER_FROM_GOD : IgAchievements.IgUnitKillsAchievement
	{
		public MACHINEGUNNER_FROM_GOD()
		{
			score = 0;
			condition = 50;
			mask = IgStats.EntryType.Death;
		}
		protected override string unitId { get { return "CHA_Machinegun_1"; } }
	}

	[Achievement(122)]
	public class DRAGON : IgAchievements.IgUnitKillsAchievement
	{
		public DRAGON()
		{
			score = 5;
			condition = 100;
			mask = IgStats.EntryType.Death;
		}
		protected override string unitId { get { return "CHA_Machinegun_1"; } }
	}

	[Achievement(123)]
	public class BLOODY_MESS : IgAchievements.IgSkillUseAchievement
	{
		public BLOODY_MESS()
		{
			score = 4;
			condition = 50;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		protected override string skillId { get { return "s_bulletstorm"; } }
	}

	[Achievement(124)]
	public class STEEL_WIND : IgAchievements.IgSkillUseAchievement
	{
		public STEEL_WIND()
		{
			score = 8;
			condition = 100;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		protected override string skillId { get { return "s_bulletstorm"; } }
	}

	[Achievement(125)]
	public class TURRET : IgAchievements.IgSkillUseAchievement
	{
		public TURRET()
		{
			score = 0;
			condition = 50;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Ally;
		}
		protected override string skillId { get { return "s_siege"; } }
	}

	[Achievement(126)]
	public class COLOSSUS : IgAchievements.IgSkillUseAchievement
	{
		public COLOSSUS()
		{
			score = 4;
			condition = 100;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Ally;
		}
		protected override string skillId { get { return "s_siege"; } }
	}

	[Achievement(127)]
	public class QUICK_AND_CLEAN : IgAchievements.IgUnitKillsAchievement
	{
		public QUICK_AND_CLEAN()
		{
			score = 0;
			condition = 50;
			mask = IgStats.EntryType.Death;
		}
		protected override string unitId { get { return "CHA_Scout_1"; } }
	}

	[Achievement(128)]
	public class WILD_PANTHER : IgAchievements.IgUnitKillsAchievement
	{
		public WILD_PANTHER()
		{
			score = 5;
			condition = 100;
			mask = IgStats.EntryType.Death;
		}
		protected override string unitId { get { return "CHA_Scout_1"; } }
	}

	[Achievement(129)]
	public class CHEMIST : IgAchievements.IgSkillUseAchievement
	{
		public CHEMIST()
		{
			score = 4;
			condition = 50;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		protected override string skillId { get { return "s_acid"; } }
	}

	[Achievement(130)]
	public class MISTRESS_OF_ACID : IgAchievements.IgSkillUseAchievement
	{
		public MISTRESS_OF_ACID()
		{
			score = 8;
			condition = 100;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		protected override string skillId { get { return "s_acid"; } }
	}

	[Achievement(131)]
	public class SALVIFIC_VEIL : IgAchievements.IgSkillUseAchievement
	{
		public SALVIFIC_VEIL()
		{
			score = 0;
			condition = 50;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Ally;
		}
		protected override string skillId { get { return "s_smoke"; } }
	}

	[Achievement(132)]
	public class NINJA : IgAchievements.IgSkillUseAchievement
	{
		public NINJA()
		{
			score = 4;
			condition = 100;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Ally;
		}
		protected override string skillId { get { return "s_smoke"; } }
	}

	[Achievement(133)]
	public class EAGLE_EYE : IgAchievements.IgUnitKillsAchievement
	{
		public EAGLE_EYE()
		{
			score = 0;
			condition = 50;
			mask = IgStats.EntryType.Death;
		}
		protected override string unitId { get { return "CHA_Sniper_1"; } }
	}

	[Achievement(134)]
	public class DEATHBRINGER : IgAchievements.IgUnitKillsAchievement
	{
		public DEATHBRINGER()
		{
			score = 5;
			condition = 100;
			mask = IgStats.EntryType.Death;
		}
		protected override string unitId { get { return "CHA_Sniper_1"; } }
	}

	[Achievement(135)]
	public class PERSONAL_SPACE : IgAchievements.IgSkillUseAchievement
	{
		public PERSONAL_SPACE()
		{
			score = 4;
			condition = 50;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		protected override string skillId { get { return "s_blind"; } }
	}

	[Achievement(136)]
	public class JUGGLER : IgAchievements.IgSkillUseAchievement
	{
		public JUGGLER()
		{
			score = 8;
			condition = 100;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		protected override string skillId { get { return "s_blind"; } }
	}

	[Achievement(137)]
	public class SPRINTER : IgAchievements.IgSkillUseAchievement
	{
		public SPRINTER()
		{
			score = 0;
			condition = 50;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Ally;
		}
		protected override string skillId { get { return "s_sprint"; } }
	}

	[Achievement(138)]
	public class LIGHTNING : IgAchievements.IgSkillUseAchievement
	{
		public LIGHTNING()
		{
			score = 4;
			condition = 100;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Ally;
		}
		protected override string skillId { get { return "s_sprint"; } }
	}

	#region KATYA

	[Achievement(139)]
	public class SWEET_DEATH : IgAchievements.IgUnitKillsAchievement
	{
		public SWEET_DEATH()
		{
			score = 0;
			condition = 50;
			mask = IgStats.EntryType.Death;
		}
		protected override string unitId { get { return "CHA_Scout_2"; } }

		public override bool isAvailable()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Scout_2");
		}
	}

	[Achievement(140)]
	public class ARMED_AND_FABULOUS : IgAchievements.IgUnitKillsAchievement
	{
		public ARMED_AND_FABULOUS()
		{
			score = 5;
			condition = 100;
			mask = IgStats.EntryType.Death;
		}
		protected override string unitId { get { return "CHA_Scout_2"; } }

		public override bool isAvailable()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Scout_2");
		}
	}

	[Achievement(141)]
	public class RESISTENCE_IS_USELESS : IgAchievements.IgSkillUseAchievement
	{
		public RESISTENCE_IS_USELESS()
		{
			score = 4;
			condition = 50;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		protected override string skillId { get { return "s_charm"; } }

		public override bool isAvailable()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Scout_2");
		}
	}

	[Achievement(142)]
	public class SUCCUBUS : IgAchievements.IgSkillUseAchievement
	{
		public SUCCUBUS()
		{
			score = 8;
			condition = 100;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		protected override string skillId { get { return "s_charm"; } }

		public override bool isAvailable()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Scout_2");
		}
	}

	[Achievement(143)]
	public class STOP : IgAchievements.IgSkillUseAchievement
	{
		public STOP()
		{
			score = 0;
			condition = 50;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		protected override string skillId { get { return "s_stunmass"; } }

		public override bool isAvailable()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Scout_2");
		}
	}

	[Achievement(144)]
	public class DESIRE_LADY : IgAchievements.IgSkillUseAchievement
	{
		public DESIRE_LADY()
		{
			score = 4;
			condition = 100;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		protected override string skillId { get { return "s_stunmass"; } }

		public override bool isAvailable()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Scout_2");
		}
	}

	#endregion

	#region DESPERADO

	[Achievement(145)]
	public class FISTS_OF_STEEL : IgAchievements.IgUnitKillsAchievement
	{
		public FISTS_OF_STEEL()
		{
			score = 0;
			condition = 50;
			mask = IgStats.EntryType.Death;
		}
		protected override string unitId { get { return "CHA_Machinegun_2"; } }

		public override bool isAvailable()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled( "CHA_Machinegun_2" );
		}
	}

	[Achievement(146)]
	public class TOR : IgAchievements.IgUnitKillsAchievement
	{
		public TOR()
		{
			score = 5;
			condition = 100;
			mask = IgStats.EntryType.Death;
		}
		protected override string unitId { get { return "CHA_Machinegun_2"; } }

		public override bool isAvailable()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Machinegun_2");
		}
	}

	[Achievement(147)]
	public class GOOD_FIGHT_REFRESHES : IgAchievements.IgSkillUseAchievement
	{
		public GOOD_FIGHT_REFRESHES()
		{
			score = 4;
			condition = 50;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		protected override string skillId { get { return "s_robbery"; } }

		public override bool isAvailable()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Machinegun_2");
		}
	}

	[Achievement(148)]
	public class HEIR_OF_DRACULA : IgAchievements.IgSkillUseAchievement
	{
		public HEIR_OF_DRACULA()
		{
			score = 8;
			condition = 100;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
		protected override string skillId { get { return "s_robbery"; } }

		public override bool isAvailable()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Machinegun_2");
		}
	}

	[Achievement(149)]
	public class IN_ARMOR_AND_WOUNDS : IgAchievements.IgSkillUseAchievement
	{
		public IN_ARMOR_AND_WOUNDS()
		{
			score = 0;
			condition = 50;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Ally;
		}
		protected override string skillId { get { return "s_workup"; } }

		public override bool isAvailable()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Machinegun_2");
		}
	}

	[Achievement(150)]
	public class BLOODY_ARMOR : IgAchievements.IgSkillUseAchievement
	{
		public BLOODY_ARMOR()
		{
			score = 4;
			condition = 100;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Ally;
		}
		protected override string skillId { get { return "s_workup"; } }

		public override bool isAvailable()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Machinegun_2");
		}
	}

	#endregion

	[Achievement(151)]
	public class CURIOUS : IgAchievements.IgEventAchievement
	{
		public CURIOUS()
		{
			// Condition 1 comes from IgEventAchievement; Points becomes 1 only after
			// IgEventAchievement.Complete has been called.
			score = 0;
		}
	}

	[Achievement(152)]
	public class THREE_IN_ONE : IgAchievement
	{
		/// <summary>
		/// Stats ids of the two explosion skills, cached on first use.
		/// </summary>
		uint[] _skills;

		public THREE_IN_ONE()
		{
			score = 0;
			condition = 3;
			mask = IgStats.EntryType.Death;
			icon = Icon.Enemy;
		}

		static readonly string[] skills = { "p_smallexplosion", "p_explosion" };

		public override int Points()
		{
			IgStats stats = IgSingletonClassic<IgStats>.i;
			if (_skills == null)
			{
				// AddId registers the codes in IgStats if they are not yet known.
				_skills = skills.Select(x => stats.AddId(x)).ToArray();
			}
			int res = 0;
			// Reads the turn record, not common, so the three kills must fall in the same recorded
			// turn.
			foreach (IgStats.DeathEntry ent in IgSingletonClassic<IgStats>.i.turn.deaths)
			{
				// Only enemy deaths caused by either explosion skill count, each entry weighted by
				// its count.
				if (ent.victimSide == IgUnit.Side.Team2 && _skills.Contains(ent.skill))
				{
					res += ent.count;
				}
			}
			return res;
		}
	}

	[Achievement(153)]
	public class SILENT_MURDER : IgAchievement
	{
		public SILENT_MURDER()
		{
			score = 0;
			condition = 1;
			mask = IgStats.EntryType.Death;
			icon = Icon.Enemy;
		}

		public override int Points()
		{
			// Both queries are deferred LINQ sequences, so each Contains call below enumerates the
			// database again instead of using a cached list.
			var bosses = IgSingletonClassic<IgDatabase>.i.Stats().Where(x => x.clas == IgUnit.Class.Boss).Select(x => IgSingletonClassic<IgStats>.i.GetId(x.id));
			var knifes = IgSingletonClassic<IgDatabase>.i.Skills().Where(x => x.weapon == IgSkill.Weapon.Knife).Select(x => IgSingletonClassic<IgStats>.i.GetId(x.id));
			// 1 when any enemy death has a boss-class victim and a knife-weapon skill.
			return IgSingletonClassic<IgStats>.i.common.deaths.Any(x => x.victimSide == IgUnit.Side.Team2 && bosses.Contains(x.victim) && knifes.Contains(x.skill)) ? 1 : 0;
		}
	}

	[Achievement(154)]
	public class BLIND_SNIPER : IgAchievement
	{
		public BLIND_SNIPER()
		{
			score = 0;
			condition = 1;
			mask = IgStats.EntryType.Death;
			icon = Icon.Enemy;
		}

		public override int Points()
		{
			var snipers = IgSingletonClassic<IgDatabase>.i.Stats().Where(x => x.clas == IgUnit.Class.Sniper).Select(x => IgSingletonClassic<IgStats>.i.GetId(x.id));
			// Needs an enemy death flagged close whose killer is a sniper-class unit.
			return IgSingletonClassic<IgStats>.i.common.deaths.Any(x => x.victimSide == IgUnit.Side.Team2 && x.close && snipers.Contains(x.killer)) ? 1 : 0;
		}
	}

	[Achievement(155)]
	public class URCHIN : IgAchievement
	{
		/// <summary>
		/// Stats ids of every scout-class unit in the database, cached on first use.
		/// </summary>
		uint[] _scouts;

		public URCHIN()
		{
			score = 4;
			condition = 5;
			mask = IgStats.EntryType.Death;
			icon = Icon.Enemy;
		}

		public override int Points()
		{
			if (_scouts == null)
			{
				_scouts = IgSingletonClassic<IgDatabase>.i.Stats().Where(x => x.clas == IgUnit.Class.Scout).Select(x => IgSingletonClassic<IgStats>.i.GetId(x.id)).ToArray();
			}
			int res = 0;
			// Kills are tallied per scout, so kills by different scouts are not pooled within the
			// turn.
			int[] counts = new int[_scouts.Length];
			foreach (IgStats.DeathEntry ent in IgSingletonClassic<IgStats>.i.turn.deaths)
			{
				if (ent.victimSide == IgUnit.Side.Team2)
				{
					int idx = System.Array.IndexOf(_scouts, ent.killer);
					if (idx != -1)
					{
						// The scout's running tally is then passed with res to IgMath.UpdateMax,
						// and the method returns res.
						counts[idx] += ent.count;
						IgMath.UpdateMax(ref res, counts[idx]);
					}
				}
			}
			return res;
		}
	}

	[Achievement(156)]
	public class DIMINUTOR : IgAchievement
	{
		uint[] _mgunners;

		public DIMINUTOR()
		{
			score = 4;
			condition = 4;
			mask = IgStats.EntryType.Damage;
			icon = Icon.Enemy;
		}

		public override int Points()
		{
			if (_mgunners == null)
			{
				_mgunners = IgSingletonClassic<IgDatabase>.i.Stats().Where(x => x.clas == IgUnit.Class.Machinegun).Select(x => IgSingletonClassic<IgStats>.i.GetId(x.id)).ToArray();
			}
			int res = 0;
			int[] counts = new int[_mgunners.Length];
			// Scans the current turn's damage records, like URCHIN, but tallies armor damage per
			// machine-gunner.
			foreach (IgStats.DamageEntry ent in IgSingletonClassic<IgStats>.i.turn.damage)
			{
				// Only player-side (Team1) attacks that removed armor count.
				if (ent.armor > 0 && ent.attackerSide == IgUnit.Side.Team1)
				{
					int idx = System.Array.IndexOf(_mgunners, ent.attacker);
					if (idx != -1)
					{
						counts[idx] += ent.armor;
						IgMath.UpdateMax(ref res, counts[idx]);
					}
				}
			}
			return res;
		}
	}

	[Achievement(157)]
	public class THE_STAR : IgAchievement
	{
		public THE_STAR()
		{
			score = 0;
			condition = 5;
			mask = IgStats.EntryType.Spotted;
		}

		public override int Points()
		{
			// Number of spotted records in the current turn.
			return IgSingletonClassic<IgStats>.i.turn.spotted.Count();
		}
	}

	[Achievement(158)]
	public class KILL_DESPERADO_BY_HIS_TEAM : IgAchievements.IgKillBossByHisTeam
	{
		public KILL_DESPERADO_BY_HIS_TEAM()
		{
			score = 8;
		}

		/// <summary>
		/// The boss unit id string; IgKillBossByHisTeam checks whether a unit on the boss's own
		/// side killed it this mission.
		/// </summary>
		protected override string bossName { get { return "MEX_BOSS_Machinegun"; } }
	}

	[Achievement(159)]
	public class KILL_MORO_BY_HIS_TEAM : IgAchievements.IgKillBossByHisTeam
	{
		public KILL_MORO_BY_HIS_TEAM()
		{
			score = 8;
		}

		protected override string bossName { get { return "KOR_BOSS_Grenade"; } }
	}

	[Achievement(160)]
	public class NEW_THING : IgAchievement
	{
		public NEW_THING()
		{
			score = 0;
			condition = 1;
			icon = Icon.Ally;
		}

		public override int Points()
		{
			// Owned ammunition ids; a null or empty array gives 0 before any database lookup.
			string [] data = IgSingletonClassic<IgPlayerProfile>.instance.AmmunitionData;

			if (data == null || data.Length == 0)
				return 0;

			for (int i = 0; i < data.Length; ++i)
			{
				var a = IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById( data[ i ] );
				// Unknown ids, free items and anything that is not BODY ammunition are skipped.
				if ( a == null || a.price == 0 || a.type != IgDatabase.Ammunition.AmmunitionType.BODY )
					continue;

				// The first qualifying piece is enough.
				return 1;
			}

			return 0;
		}
	}

	[Achievement(161)]
	public class BORCHT : IgAchievements.IgSkillUseInMissionAchievement
	{
		/// <summary>
		/// Counts i_borcht uses in the current mission record only, so the three uses must be in
		/// one mission.
		/// </summary>
		public BORCHT() { score = 0; condition = 3; mask = IgStats.EntryType.SkillUse; icon = Icon.Item; }
		protected override string skillId { get { return "i_borcht"; } }
	}

	#region SOMA pack

	[Achievement(162)]
	public class SOMA_COMPLETE_EASY : IgAchievement
	{
		public SOMA_COMPLETE_EASY()
		{
			score = 0;
			condition = 5;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

        public override int Points()
        {
            return IgAchievements.PackMissionsCompleteCount(IgDatabase.MissionPack.Ident.SOMA, IgMissionDifficulty.EASY);
        }
        public override bool isAvailable()
        {
            // The SOMA achievements are available only with that pack installed in the profile.
            return IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled(IgDatabase.MissionPack.Ident.SOMA);
        }
	}

	[Achievement(163)]
	public class SOMA_COMPLETE_NORMAL : IgAchievement
	{
		public SOMA_COMPLETE_NORMAL()
		{
			score = 4;
			condition = 5;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

        public override int Points()
        {
            return IgAchievements.PackMissionsCompleteCount(IgDatabase.MissionPack.Ident.SOMA, IgMissionDifficulty.NORMAL);
        }
        public override bool isAvailable()
        {
            return IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled(IgDatabase.MissionPack.Ident.SOMA);
        }
	}

	[Achievement(164)]
	public class SOMA_COMPLETE_HARD : IgAchievement
	{
		public SOMA_COMPLETE_HARD()
		{
			score = 6;
			condition = 5;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

        public override int Points()
        {
            return IgAchievements.PackMissionsCompleteCount(IgDatabase.MissionPack.Ident.SOMA, IgMissionDifficulty.HARD);
        }
        public override bool isAvailable()
        {
            return IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled(IgDatabase.MissionPack.Ident.SOMA);
        }
	}

	[Achievement(165)]
	public class SOMA_COMPLETE_TRIPLE : IgAchievement
	{
		public SOMA_COMPLETE_TRIPLE()
		{
			score = 0;
			condition = 15;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

        public override int Points()
        {
            return IgAchievements.PackCompleteCount(IgDatabase.MissionPack.Ident.SOMA, IgMissionDifficulty.EASY, 3);
        }
        public override bool isAvailable()
        {
            return IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled(IgDatabase.MissionPack.Ident.SOMA);
        }
	}

	[Achievement(166)]
	public class SOMA_MISSION5_TRIPLE_EASY : IgAchievement
	{
		public SOMA_MISSION5_TRIPLE_EASY()
		{
			score = 0;
			condition = 3;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

        public override int Points()
        {
            return IgAchievements.MissionCompleteCount("soma5", IgMissionDifficulty.EASY);
        }
        public override bool isAvailable()
        {
            return IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled(IgDatabase.MissionPack.Ident.SOMA);
        }
	}

	[Achievement(167)]
	public class SOMA_MISSION5_TRIPLE_NORMAL : IgAchievement
	{
		public SOMA_MISSION5_TRIPLE_NORMAL()
		{
			score = 4;
			condition = 3;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

        public override int Points()
        {
            return IgAchievements.MissionCompleteCount("soma5", IgMissionDifficulty.NORMAL);
        }
        public override bool isAvailable()
        {
            return IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled(IgDatabase.MissionPack.Ident.SOMA);
        }
	}

	[Achievement(168)]
	public class SOMA_MISSION5_TRIPLE_HARD : IgAchievement
	{
		public SOMA_MISSION5_TRIPLE_HARD()
		{
			score = 6;
			condition = 3;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

        public override int Points()
        {
            return IgAchievements.MissionCompleteCount("soma5", IgMissionDifficulty.HARD);
        }
        public override bool isAvailable()
        {
            return IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled(IgDatabase.MissionPack.Ident.SOMA);
        }
	}

    [Achievement(169)]
    public class COMPLETE_100_CHALLENGES : IgAchievement
    {
        public COMPLETE_100_CHALLENGES()
        {
            score = 10;
            condition = 100;
            icon = Icon.Challenge;
        }

        public override int Points()
        {
            return IgSingletonClassic<IgPlayerProfile>.i.completeChallengesCount;
        }
    }

	[Achievement(170)]
	public class LOST_150_ARMOR : IgAchievement
	{
		public LOST_150_ARMOR()
		{
            score = 0;
            condition = 150;
			mask = IgStats.EntryType.Damage;
		}

		public override int Points()
		{
			return IgSingletonClassic<IgStats>.i.common.armorLost;
		}
	}

	[Achievement(171)]
    public class KILL_500_ENEMIES : IgAchievements.BUTCHER
	{
		public KILL_500_ENEMIES()
		{
			score = 9;
            condition = 500;
			mask = IgStats.EntryType.Death;
			icon = Icon.Enemy;
		}
	}

	[Achievement(172)]
    public class BUY_150_ITEMS : IgAchievements.SHOPPING
	{
		public BUY_150_ITEMS()
		{
			score = 7;
            condition = 150;
			mask = IgStats.EntryType.ItemPurchase;
		}
	}

	[Achievement(173)]
    public class MONEY_1000000 : IgAchievements.POCKET_MANEY
	{
		public MONEY_1000000()
		{
			score = 7;
            condition = 1000000;
		}
	}

    [Achievement(174)]
    public class LOST_50_CHESTS : IgAchievement
    {
        public LOST_50_CHESTS()
        {
            score = 0;
            condition = 50;
            icon = Icon.Item;
        }

        public override int Points()
        {
            // Number of entries in the lost-chests array.
            return IgSingletonClassic<IgStats>.instance.common.chestsLost.Length;
        }
    }
    
	[Achievement(175)]
    public class COMPLETE_10_MISSIONS_NO_SURVIVORS_EASY : IgAchievement
    {
        public COMPLETE_10_MISSIONS_NO_SURVIVORS_EASY()
        {
            score = 0;
            condition = 10;
            mask = IgStats.EntryType.Mission;
            icon = Icon.Mission;
        }
        public override int Points()
        {
            return IgAchievements.MissionWithNoSurvivorsCount(IgMissionDifficulty.EASY);
        }
    }
    
	[Achievement(176)]
    public class COMPLETE_10_MISSIONS_NO_SURVIVORS_NORMAL : IgAchievement
    {
        public COMPLETE_10_MISSIONS_NO_SURVIVORS_NORMAL()
        {
            score = 4;
            condition = 10;
            mask = IgStats.EntryType.Mission;
            icon = Icon.Mission;
        }
        public override int Points()
        {
            return IgAchievements.MissionWithNoSurvivorsCount(IgMissionDifficulty.NORMAL);
        }
    }
    
	[Achievement(177)]
    public class COMPLETE_10_MISSIONS_NO_SURVIVORS_HARD : IgAchievement
    {
        public COMPLETE_10_MISSIONS_NO_SURVIVORS_HARD()
        {
            score = 6;
            condition = 10;
            mask = IgStats.EntryType.Mission;
            icon = Icon.Mission;
        }
        public override int Points()
        {
            return IgAchievements.MissionWithNoSurvivorsCount(IgMissionDifficulty.HARD);
        }
    }

	#endregion

	#region Katya

	[Achievement(178)]
    public class KATYA_KILL_50 : IgAchievements.IgUnitKillsAchievement
	{
		public KATYA_KILL_50()
		{
            score = 0;
            condition = 50;
			mask = IgStats.EntryType.Death;
		}

        protected override string unitId { get { return "CHA_Sniper_2"; } }
        public override bool isAvailable()
        {
            return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Sniper_2");
        }
	}

	[Achievement(179)]
    public class KATYA_KILL_100 : IgAchievements.IgUnitKillsAchievement
	{
		public KATYA_KILL_100()
		{
            score = 5;
            condition = 100;
			mask = IgStats.EntryType.Death;
		}

        protected override string unitId { get { return "CHA_Sniper_2"; } }
        public override bool isAvailable()
        {
            return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Sniper_2");
        }
	}

	[Achievement(180)]
    public class KATYA_SPECIAL_ATTACK_50 : IgAchievements.IgSkillUseAchievement
	{
		public KATYA_SPECIAL_ATTACK_50()
		{
            score = 4;
            condition = 50;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
        protected override string skillId { get { return "s_gunlayer"; } }
        public override bool isAvailable()
        {
            return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Sniper_2");
        }
	}

	[Achievement(181)]
    public class KATYA_SPECIAL_ATTACK_100 : IgAchievements.IgSkillUseAchievement
	{
		public KATYA_SPECIAL_ATTACK_100()
		{
            score = 8;
            condition = 100;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
        protected override string skillId { get { return "s_gunlayer"; } }
        public override bool isAvailable()
        {
            return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Sniper_2");
        }
	}

	[Achievement(182)]
    public class KATYA_SPECIAL_SKILL_50 : IgAchievements.IgSkillUseAchievement
	{
		public KATYA_SPECIAL_SKILL_50()
		{
            score = 0;
            condition = 50;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
        protected override string skillId { get { return "s_accuracy"; } }
        public override bool isAvailable()
        {
            return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Sniper_2");
        }
	}

	[Achievement(183)]
    public class KATYA_SPECIAL_SKILL_100 : IgAchievements.IgSkillUseAchievement
	{
		public KATYA_SPECIAL_SKILL_100()
		{
            score = 8;
            condition = 100;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Enemy;
		}
        protected override string skillId { get { return "s_accuracy"; } }
        public override bool isAvailable()
        {
            return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Sniper_2");
        }
	}

	[Achievement(184)]
	public class KATYA_FULL_AMMUNITION : IgAchievement
	{
		public KATYA_FULL_AMMUNITION()
		{
            score = 0;
            condition = 1;
			icon = Icon.Ally;
		}

		public override int Points()
		{
            return IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed("body_cha_sniper_2_2") && IgSingletonClassic<IgPlayerProfile>.i.AmmunitionWasBuyed("weapon_cha_sniper_2_2") ? 1 : 0;
		}
        public override bool isAvailable()
        {
            return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Sniper_2");
        }
	}

	[Achievement(185)]
	public class KATYA_UNLOCK_FIRST_CAP : IgAchievement
	{
		public KATYA_UNLOCK_FIRST_CAP()
		{
            score = 4;
            condition = 1;
			icon = Icon.Ally;
		}

		public override int Points()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.GetUnitInfo("CHA_Sniper_2").upgrades.UnitUpgradeCap > 1 ? 1 : 0;
		}
        public override bool isAvailable()
        {
            return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Sniper_2");
        }
	}

	#endregion

	#region Passive skills

	[Achievement(186)]
	public class USE_PANACEA_1 : IgAchievements.IgSkillUsingAchievement
	{
		public USE_PANACEA_1()
		{
			score = 0;
			condition = 1;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Item;
		}

		protected override string[] skills { get { return IgAchievements.panacea; } }
	}

	[Achievement(187)]
	public class USE_PANACEA_15 : USE_PANACEA_1
	{
		public USE_PANACEA_15()
		{
			score = 0;
			condition = 15;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Item;
		}
	}

	[Achievement(188)]
	public class USE_PANACEA_30 : USE_PANACEA_1
	{
		public USE_PANACEA_30()
		{
			score = 5;
			condition = 30;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Item;
		}
	}

	[Achievement(189)]
	public class BUY_PANACEA_25 : IgAchievements.IgItemsBoughtAchievement
	{
		public BUY_PANACEA_25()
		{
			score = 0;
			condition = 25;
			mask = IgStats.EntryType.ItemPurchase;
		}

		protected override string[] items { get { return IgAchievements.panacea; } }
	}

	[Achievement(190)]
	public class ACCUMULATE_PANACEA_10 : IgAchievements.IgAccumulateItemsAchievement
	{
		public ACCUMULATE_PANACEA_10()
		{
			score = 0;
			condition = 10;
		}

		protected override string[] items { get { return IgAchievements.panacea; } }
	}
    #endregion

    #region Passive skills

	[Achievement(191)]
    public class USE_STEELSUIT_1 : IgAchievements.IgSkillUsingAchievement
	{
		public USE_STEELSUIT_1()
		{
			score = 0;
			condition = 1;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Item;
		}

		protected override string[] skills { get { return IgAchievements.steelsuit; } }
	}

	[Achievement(192)]
    public class USE_STEELSUIT_15 : USE_STEELSUIT_1
	{
		public USE_STEELSUIT_15()
		{
			score = 0;
			condition = 15;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Item;
		}
	}

	[Achievement(193)]
    public class USE_STEELSUIT_30 : USE_STEELSUIT_1
	{
		public USE_STEELSUIT_30()
		{
			score = 5;
			condition = 30;
			mask = IgStats.EntryType.SkillUse;
			icon = Icon.Item;
		}
	}

	[Achievement(194)]
    public class BUY_STEELSUIT_25 : IgAchievements.IgItemsBoughtAchievement
	{
		public BUY_STEELSUIT_25()
		{
			score = 0;
			condition = 25;
			mask = IgStats.EntryType.ItemPurchase;
		}

		protected override string[] items { get { return IgAchievements.steelsuit; } }
	}

	[Achievement(195)]
    public class ACCUMULATE_STEELSUIT_10 : IgAchievements.IgAccumulateItemsAchievement
	{
		public ACCUMULATE_STEELSUIT_10()
		{
			score = 0;
			condition = 10;
		}

		protected override string[] items { get { return IgAchievements.steelsuit; } }
	}

	#endregion

    #region Complete with perfect score

	[Achievement(196)]
    public class SOMA1_COMPLETE_PERFECT : IgAchievement
    {
        public SOMA1_COMPLETE_PERFECT()
		{
            score = 0;
			condition = 1;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

        public override int Points()
        {
            // Needs at least one perfect victory of soma1 at HARD or a higher difficulty value;
            // more wins still give 1.
            return IgAchievements.MissionCompleteCount("soma1", IgMissionDifficulty.HARD, true) > 0 ? 1 : 0;
        }
        public override bool isAvailable()
        {
            return IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled(IgDatabase.MissionPack.Ident.SOMA);
        }
    }

	[Achievement(197)]
    public class SOMA3_COMPLETE_PERFECT : IgAchievement
    {
        public SOMA3_COMPLETE_PERFECT()
		{
            score = 0;
			condition = 1;
			mask = IgStats.EntryType.Mission;
			icon = Icon.Mission;
		}

        public override int Points()
        {
            return IgAchievements.MissionCompleteCount("soma3", IgMissionDifficulty.HARD, true) > 0 ? 1 : 0;
        }
        public override bool isAvailable()
        {
            return IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled(IgDatabase.MissionPack.Ident.SOMA);
        }
    }

    #endregion

	#region Killed by container

	[Achievement(198)]
	public class KILL_BY_CONTAINER : IgAchievement
	{
		public KILL_BY_CONTAINER()
		{
			score = 0;
			condition = 1;
			mask = IgStats.EntryType.Death;
			icon = Icon.Enemy;
		}

		public override int Points()
		{
			// The id is resolved on every call; AddId registers it if needed.
			uint container_kill = IgSingletonClassic<IgStats>.i.AddId("killed_by_container");
			// 1 when an enemy death is attributed to the container pseudo-skill.
			return IgSingletonClassic<IgStats>.i.common.deaths.Any(x => x.victimSide == IgUnit.Side.Team2 && x.skill == container_kill) ? 1 : 0;
		}

		public override bool isAvailable()
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled(IgDatabase.MissionPack.Ident.SOMA);
		}
	}

	#endregion

	#region Return fire

	[Achievement(199)]
	public class TRIPLE_ITEM_RETURNFIRE : IgAchievement
	{
		public TRIPLE_ITEM_RETURNFIRE()
		{
			score = 0;
			condition = 3;
			icon = Icon.Item;
		}

		public override int Points()
		{
			// An empty series list returns 0 before the search.
			if (IgSingletonClassic<IgStats>.i.mission.returnFireByItemSeries.Length == 0)
			{
				return 0;
			}
			// The comparer negates the count difference, so the minimum search picks the series
			// with the largest count; counts 1, 3, 2 give index 1.
			int idx = IgUtils.ArrayMinIndex(IgSingletonClassic<IgStats>.i.mission.returnFireByItemSeries, (x, y) => -(x.count - y.count));
			if (idx == -1)
			{
				return 0;
			}

			// Reads from the mission record, so only series within the current mission matter.
			return IgSingletonClassic<IgStats>.i.mission.returnFireByItemSeries[idx].count;
		}

		public override bool isAvailable()
		{
			// Depends on the database shop offering i_paperback.
			return IgSingletonClassic<IgDatabase>.i.IsShopItemAvailable("i_paperback");
		}
	}

	#endregion

	#region Dynamic

	/// <summary>
	/// Has no Achievement attribute, unlike the numbered achievements above. It reports a weighted
	/// kill total: each enemy death adds that unit's database score.
	/// </summary>
	public class KILLING_SCORE : IgAchievement
	{
		/// <summary>
		/// Maps a unit's stats id to its database score; built once per instance on the first call
		/// that finds the database present.
		/// </summary>
		Dictionary<uint, int> unitsScore;

		public KILLING_SCORE()
		{
			score = 0;
			// condition is the largest int, so the finite totals here stay below it.
			condition = int.MaxValue;
			mask = IgStats.EntryType.Death;
			commitOnPointsChange = true;
		}

		public override int Points()
		{
			// Without a database instance it returns 0 and leaves unitsScore null, so the table is
			// built on a later call.
			if (!IgSingletonClassic<IgDatabase>.isInstantiated)
			{
				return 0;
			}
			IgStats stats = IgSingletonClassic<IgStats>.i;
			if (unitsScore == null)
			{
				unitsScore = new Dictionary<uint, int>();
				foreach (IgDatabase.Stat ent in IgSingletonClassic<IgDatabase>.i.Stats())
				{
					// Dictionary.Add throws if two database stats resolve to the same id.
					unitsScore.Add(stats.AddId(ent.id), ent.score);
				}
			}
			int res = 0;
			foreach (IgStats.DeathEntry ent in IgSingletonClassic<IgStats>.i.common.deaths.Where(x => x.victimSide == IgUnit.Side.Team2))
			{
				int points;
				if (unitsScore.TryGetValue(ent.victim, out points))
				{
					// A victim worth 20 killed 3 times adds 60; victims with no stat entry add
					// nothing.
					res += points * ent.count;
				}
			}
			return res;
		}
	}

	public class DEAD_BOSSES : IgAchievement
	{
		/// <summary>
		/// Stats ids of all boss-class units, filled once, as with unitsScore above.
		/// </summary>
		HashSet<uint> bosses;

		public DEAD_BOSSES()
		{
			score = 0;
			condition = int.MaxValue;
			mask = IgStats.EntryType.Death;
			commitOnPointsChange = true;
		}

		public override int Points()
		{
			if (!IgSingletonClassic<IgDatabase>.isInstantiated)
			{
				return 0;
			}
			if (bosses == null)
			{
				bosses = new HashSet<uint>();
				foreach (IgDatabase.Stat ent in IgSingletonClassic<IgDatabase>.i.Stats())
				{
					if (ent.clas == IgUnit.Class.Boss)
					{
						bosses.Add(IgSingletonClassic<IgStats>.i.AddId(ent.id));
					}
				}
			}
			int res = 0;
			foreach (IgStats.DeathEntry ent in IgSingletonClassic<IgStats>.i.common.deaths.Where(x => x.victimSide == IgUnit.Side.Team2))
			{
				// Only enemy deaths of boss units count, each weighted by its count.
				if (bosses.Contains(ent.victim))
				{
					res += ent.count;
				}
			}
			return res;
		}
	}

	public class HONEST_INCOME : IgAchievement
	{
		public HONEST_INCOME()
		{
			score = 0;
			condition = int.MaxValue;
			mask = IgStats.EntryType.Money;
			commitOnPointsChange = true;
		}

		public override int Points()
		{
			// Lifetime money earned from the stats, not current money, so spending does not lower
			// it.
			return IgSingletonClassic<IgStats>.i.common.moneyEarned;
		}
	}
	#endregion

	#region Abstract
	/// <summary>
	/// Base class for achievements that count the player side's uses of any skill in a list. The
	/// subclass provides the list, and the same list decides availability through the shop.
	/// </summary>
	public abstract class IgSkillUsingAchievement : IgAchievement
	{
		/// <summary>
		/// Ids resolved from skills on the first Points call; each instance has its own cache,
		/// including subclasses that reuse a parent's list.
		/// </summary>
		uint[] _skills;

		protected abstract string[] skills { get; }

		public override int Points()
		{
			IgStats stats = IgSingletonClassic<IgStats>.i;
			if (_skills == null)
			{
				_skills = skills.Select(x => stats.AddId(x)).ToArray();
			}
			int res = 0;
			foreach (IgStats.SkillEntry ent in stats.common.skills)
			{
				// Only Team1 uses count, unlike IgSkillUseAchievement, which counts uses from any
				// side.
				if (ent.side == (int)IgUnit.Side.Team1 && _skills.Contains(ent.skill))
				{
					res += ent.count;
				}
			}
			return res;
		}

		public override bool isAvailable()
		{
			// Available when any one of the codes is available in the database shop; an empty list
			// gives false.
			foreach (string code in skills)
			{
				if (IgSingletonClassic<IgDatabase>.i.IsShopItemAvailable(code))
				{
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Base class for achievements that count purchases of any item in a list, using the lifetime
	/// purchase records.
	/// </summary>
	public abstract class IgItemsBoughtAchievement : IgAchievement
	{
		/// <summary>
		/// Item ids cached on first use, like _skills above.
		/// </summary>
		uint[] _items;

		protected abstract string[] items { get; }

		protected IgItemsBoughtAchievement()
		{
			icon = Icon.Item;
		}

		public override int Points()
		{
			IgStats stats = IgSingletonClassic<IgStats>.i;
			if (_items == null)
			{
				_items = items.Select(x => stats.AddId(x)).ToArray();
			}
			int res = 0;
			foreach (IgStats.ItemPurchaseEntry ent in stats.common.boughtItems)
			{
				// Purchases of items outside the list are ignored; matching entries add their
				// counts.
				if (_items.Contains(ent.item))
				{
					res += ent.count;
				}
			}
			return res;
		}

		public override bool isAvailable()
		{
			foreach (string code in items)
			{
				if (IgSingletonClassic<IgDatabase>.i.IsShopItemAvailable(code))
				{
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Base class for achievements that count the items currently held. The sum is read live from
	/// the profile, so using items lowers progress.
	/// </summary>
	public abstract class IgAccumulateItemsAchievement : IgAchievement
	{
		protected abstract string[] items { get; }

		protected IgAccumulateItemsAchievement()
		{
			icon = Icon.Item;
		}

		public override int Points()
		{
			int res = 0;

			foreach (string item in items)
			{
                // Each code's held count is added, so medikits sums four stock values.
                res += IgSingletonClassic<IgPlayerProfile>.i.GetShopItemCount(item);
			}

			return res;
		}

		public override bool isAvailable()
		{
			foreach (string code in items)
			{
				if (IgSingletonClassic<IgDatabase>.i.IsShopItemAvailable(code))
				{
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Base class for achievements completed by an external call instead of counting stats.
	/// </summary>
	public abstract class IgEventAchievement : IgAchievement
	{
		public IgEventAchievement()
		{
			condition = 1;
		}

		/// <summary>
		/// Static, so it is one flag shared by every IgEventAchievement subclass; no shown code
		/// sets it back to false.
		/// </summary>
		static bool flag = false;

		public static void Complete()
		{
			// The flag is set before the manager update, so the Points calls made during that
			// update already see 1.
			flag = true;
            IgSingletonClassic<IgAchievementsManager>.i.Update( IgStats.EntryType.Nothing );
		}

		public override int Points()
		{
			return flag ? 1 : 0;
		}
	}

	public abstract class IgUnitKillsAchievement : IgAchievement
	{
		/// <summary>
		/// Zero means not yet resolved; if AddId ever returned 0 the id would be looked up again on
		/// each call.
		/// </summary>
		uint _unitId;

		protected abstract string unitId { get; }

		protected IgUnitKillsAchievement()
		{
			icon = Icon.Enemy;
		}

		public override int Points()
		{
			if (_unitId == 0)
			{
				_unitId = IgSingletonClassic<IgStats>.i.AddId(unitId);
			}
			int res = 0;
			foreach (IgStats.DeathEntry ent in IgSingletonClassic<IgStats>.i.common.deaths)
			{
				// Counts enemy deaths whose killer is exactly this unit id.
				if (ent.victimSide == IgUnit.Side.Team2 && ent.killer == _unitId)
				{
					res += ent.count;
				}
			}
			return res;
		}
	}

	public abstract class IgSkillUseAchievement : IgAchievement
	{
		/// <summary>
		/// Cached skill id, with 0 treated as unresolved as in IgUnitKillsAchievement.
		/// </summary>
		uint _skillId;

		protected abstract string skillId { get; }

		public override int Points()
		{
			if (_skillId == 0)
			{
				_skillId = IgSingletonClassic<IgStats>.i.AddId(skillId);
			}
			int res = 0;
			foreach (IgStats.SkillEntry ent in IgSingletonClassic<IgStats>.i.common.skills)
			{
				// No side filter, so uses of this skill id by any side are counted.
				if (ent.skill == _skillId)
				{
					res += ent.count;
				}
			}
			return res;
		}
	}

	public abstract class IgSkillUseInMissionAchievement : IgAchievement
	{
		/// <summary>
		/// Same caching as IgSkillUseAchievement, but counting reads the current mission record.
		/// </summary>
		uint _skillId;

		protected abstract string skillId { get; }

		public override int Points()
		{
			if (_skillId == 0)
			{
				_skillId = IgSingletonClassic<IgStats>.i.AddId(skillId);
			}
			int res = 0;
			// Because mission.skills is used, progress covers only the current mission's uses.
			foreach (IgStats.SkillEntry ent in IgSingletonClassic<IgStats>.i.mission.skills)
			{
				if (ent.skill == _skillId)
				{
					res += ent.count;
				}
			}
			return res;
		}

		public override bool isAvailable()
		{
            // The skill code is also used as the shop item code when checking availability.
            return IgSingletonClassic<IgDatabase>.instance.IsShopItemAvailable(skillId);
		}
	}

	/// <summary>
	/// Base class for achievements won by a boss dying to a unit of its own side within the current
	/// mission.
	/// </summary>
	public abstract class IgKillBossByHisTeam : IgAchievement
	{
		public IgKillBossByHisTeam()
		{
			condition = 1;
			mask = IgStats.EntryType.Death;
			icon = Icon.Enemy;
		}

		/// <summary>
		/// Cached stats id of the boss, resolved from bossName on first use.
		/// </summary>
		uint bossUnitId;

		protected abstract string bossName { get; }

		public override int Points()
		{
			if (bossUnitId == 0)
			{
				bossUnitId = IgSingletonClassic<IgStats>.i.AddId(bossName);
			}
			// Compares killerSide with victimSide, so any same-side kill of this boss in the
			// mission gives 1.
			return IgSingletonClassic<IgStats>.i.mission.deaths.Any(x => x.victim == bossUnitId && x.killerSide == x.victimSide) ? 1 : 0;
		}
	}

	#endregion
}
