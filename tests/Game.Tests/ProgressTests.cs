using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Xunit;

/// <summary>
/// Achievements, challenges, statistics and analytics: what a mission's events leave behind.
/// </summary>
public class ProgressTests
{
	// The records a new profile reads (its starting inventory goes to these units).
	internal static IgDatabase Db()
	{
		IgDatabase db = GameWorld.Database();
		var stats = new List<IgDatabase.Stat>();
		foreach (string id in GameWorld.firstProfileUnits)
			stats.Add(new IgDatabase.Stat { id = id, resources = new IgDatabase.Stat.Resources { ammunition = new string[0] } });
		GameWorld.Set(db, "stats", stats.ToArray());
		return db;
	}

	// A unit as BrideRia names it in its events (kept out of the scene's unit list).
	static IgUnit Unit(string statId, IgUnit.Side side)
	{
		var go = new GameObject(statId);
		go.SetActive(false);
		IgUnit unit = go.AddComponent<IgUnit>();
		unit.SetStatId(statId);
		unit.side = side;
		return unit;
	}

	// The mission object of a running mission, registered without its combat scene.
	static BrideRia Mission(IgDatabase.Mission mission)
	{
		var go = new GameObject("BrideRia");
		go.SetActive(false);
		BrideRia br = go.AddComponent<BrideRia>();
		GameWorld.Set(br, "<missionParams>k__BackingField", new IgMissionParameters { mission = mission, team = new IgUnitDesc[0] });
		GameWorld.SetStatic(typeof(IgSingletonMonoBehaviour<BrideRia>), "_instance", br);
		return br;
	}

	static void Kill(IgUnit victim)
	{
		BrideRiaEvent.Fire(new BrideRiaEvent.Death { victim = victim, distance = 3 });
	}

	// The analytics classes are internal to the game: reached by name (IgStatistics' methods, IgGoogleAnalytics.i).
	static object Analytics(string member)
	{
		if (member != "i")
			return typeof(IgApp).Assembly.GetType("IgStatistics").GetMethod(member).Invoke(null, null);
		return typeof(IgApp).Assembly.GetType("IgGoogleAnalytics").BaseType.GetProperty(member).GetValue(null);
	}

	// The hits waiting in the analytics queue, each as its form fields.
	static List<Dictionary<string, string>> Hits()
	{
		var queue = (Queue<WWWForm>)GameWorld.Get(Analytics("i"), "requestsQueue");
		return queue.Select(f => Encoding.UTF8.GetString(f.data).Split('&').Select(p => p.Split('='))
			.ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]))).ToList();
	}

	// ---- achievements ----

	[Fact]
	public void KillsInTheStatsCountTowardsAchievementsAndTheFirstKillCompletesOne()
	{
		using (new GameWorld())
		{
			Db();
			var done = new List<IgAchievementInfo>();
			IgAchievementsManager achievements = IgAchievementsManager.i;
			achievements.onAchievement += done.Add;

			Kill(Unit("thug_1", IgUnit.Side.Team2));
			Kill(Unit("thug_2", IgUnit.Side.Team2));
			Kill(Unit("CHA_Sniper_1", IgUnit.Side.Team1));
			GameWorld.Frames(120);

			// The first enemy killed and the first of the squad lost; the kills count towards BUTCHER.
			Assert.Equal(new[] { "ACH_FIRST_BLOOD", "ACH_LOSS_OF_INNOCENCE" }, done.Select(a => a.id).OrderBy(x => x));
			Assert.All(done, a => Assert.True(a.complete && a.points == a.condition));
			IgAchievementInfo butcher = achievements.GetAchievement(achievements.Find("ACH_BUTCHER"));
			Assert.Equal(2, butcher.points);
			Assert.False(butcher.complete);
		}
	}

	[Fact]
	public void AchievementProgressNeverFallsAndIsKeptAcrossARestart()
	{
		using (var world = new GameWorld())
		{
			Db();
			IgAchievementsManager achievements = IgAchievementsManager.i;
			Kill(Unit("thug_1", IgUnit.Side.Team2));
			achievements.DebugUpdate();
			IgStats.i.DebugReset();
			achievements.DebugUpdate();
			Assert.Equal(1, achievements.GetAchievement(achievements.Find("ACH_BUTCHER")).points);
			achievements.Save();
			PlayerPrefs.Save(); // as the engine does when the game quits

			world.Restart();
			Db();
			achievements = IgAchievementsManager.i;
			Assert.Equal(1, achievements.GetAchievement(achievements.Find("ACH_BUTCHER")).points);
			Assert.True(achievements.GetAchievement(achievements.Find("ACH_FIRST_BLOOD")).complete);
		}
	}

	// ---- challenges ----

	[Fact]
	public void ThreeChallengesAreDrawnAndAWonMissionWithKillsCompletesThemPayingTheMarkCrossed()
	{
		using (new GameWorld())
		{
			// The shipped table (Data/Challenges.json): its typical challenges count kills, the others
			// hold until a won mission ends.
			IgDatabase db = Db();
			var mission = new IgDatabase.Mission { ident = "m" };
			Mission(mission);
			IgPlayerProfile profile = IgPlayerProfile.i;
			profile.AddChallengePoints(4);
			int money = profile.money;
			IgChallengesManager manager = IgChallengesManager.i;
			var done = new List<IgChallengeInfo>();
			manager.onChallengeComplete += done.Add;

			manager.UpdateProfileChallengesList();
			IgChallengeInfo[] current = profile.currentChallenges.Select(manager.GetChallengeInfo).ToArray();
			Assert.Equal(3, current.Select(c => c.id).Distinct().Count());
			// Marks at 3 (already passed), at the points the three bring, and past them: only the middle one pays.
			int total = 4 + current.Sum(c => c.score);
			db.challengeMarks.Add(new IgDatabase.AwardMark { id = "m1", progress = 3, gems = 5 });
			db.challengeMarks.Add(new IgDatabase.AwardMark { id = "m2", progress = total, gems = 1 });
			db.challengeMarks.Add(new IgDatabase.AwardMark { id = "m3", progress = total + 1, gems = 9 });
			manager.OnStartMission();
			for (int i = 0; i < current.Max(c => c.condition); i++)
				Kill(Unit("thug_" + i, IgUnit.Side.Team2));
			BrideRiaEvent.Fire(new BrideRiaEvent.MissionEnd { mission = mission, victory = true });
			GameWorld.Frames(90);
			manager.OnEndMission();

			Assert.Equal(current.Select(c => c.id).OrderBy(x => x), done.Select(c => c.id).OrderBy(x => x));
			Assert.Equal(total, profile.challengePoints);
			Assert.Equal(money + 7500, profile.money);
			Assert.Equal(7500, manager.GetMissionChanges().reward.price);
			Assert.All(current, c => Assert.NotNull(profile.GetCompleteChallenge(c.id)));

			// Back in the main menu the three freed slots are drawn again from what is left.
			manager.UpdateProfileChallengesList();
			Assert.Equal(3, profile.currentChallenges.Count(c => c != null && profile.GetCompleteChallenge(c.id) == null));
		}
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void AChallengeHeldUntilTheMissionEndsCompletesOnAWinAndFailsOnALoss(bool victory)
	{
		using (new GameWorld())
		{
			Db();
			Mission(new IgDatabase.Mission { ident = "m" });
			IgChallengesManager manager = IgChallengesManager.i;
			IgPlayerProfile.i.InitCurrentChallenges();
			IgPlayerProfile.i.SetCurrentChallenge(0, "NO_RETURN_FIRE");

			manager.OnStartMission();
			BrideRiaEvent.Fire(new BrideRiaEvent.MissionEnd { victory = victory });
			manager.FlushEvents();

			IgChallengeInfo info = manager.GetChallengeInfo("NO_RETURN_FIRE");
			Assert.Equal(victory, info.complete);
			Assert.Equal(!victory, info.failed);
		}
	}

	[Fact]
	public void AFreedSlotIsRefilledButNeverWithACompletedChallenge()
	{
		using (new GameWorld())
		{
			Db();
			IgChallengesManager manager = IgChallengesManager.i;
			var ids = new List<string>();
			manager.ForeachChallenge(c => ids.Add(c.id));
			IgPlayerProfile profile = IgPlayerProfile.i;
			profile.InitCurrentChallenges();
			profile.SetCurrentChallenge(1, ids[0]);
			foreach (string id in ids.Take(ids.Count - 1))
				profile.AddCompleteChallenge(id);

			manager.UpdateProfileChallengesList();

			Assert.Equal(new[] { ids.Last() }, profile.currentChallenges.Where(c => c != null).Select(c => c.id));
		}
	}

	// ---- statistics and analytics ----

	[Fact]
	public void AMissionsEventsAreCountedInTheStatsAndQueuedAsAnalyticsHits()
	{
		using (new GameWorld())
		{
			Db();
			var mission = new IgDatabase.Mission { ident = "mex1", statistics_id = "M01" };
			Mission(mission);
			Analytics("StartSession");
			IgStats stats = IgStats.i;

			BrideRiaEvent.Fire(new BrideRiaEvent.MissionStart { mission = mission, difficulty = IgMissionDifficulty.HARD, team = new IgUnit[0] });
			Kill(Unit("thug_1", IgUnit.Side.Team2));
			BrideRiaEvent.Fire(new BrideRiaEvent.MissionEnd { mission = mission, difficulty = IgMissionDifficulty.HARD, victory = true, survivors = 1 });

			Assert.Equal(1, stats.common.missionsStarted.Single().count);
			IgStats.MissionEntry end = stats.common.missions.Single();
			Assert.True(end.victory && end.survivours);
			Assert.Equal(stats.GetId("mex1"), end.mission);
			Assert.Equal(1, stats.common.deaths.Single().count);
			Assert.Equal(1, stats.common.victorySeries);

			List<Dictionary<string, string>> hits = Hits();
			Assert.Equal(new[] { null, "M01_started_A", "M01_win_A" }, hits.Select(h => h.TryGetValue("ea", out string a) ? a : null));
			Assert.Equal("start", hits[0]["sc"]);
			Dictionary<string, string> win = hits[2];
			Assert.Equal("1", win["v"]);
			Assert.Equal("UA-XXXXXXXX-X", win["tid"]);
			Assert.Equal((string)typeof(IgApp).Assembly.GetType("IgGoogleAnalytics").GetField("applicationName", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null), win["an"]);
			Assert.Equal(IgApp.buildNumber, win["av"]);
			Assert.False(string.IsNullOrEmpty(win["cid"]));
			Assert.Equal("event", win["t"]);
			Assert.Equal("Stats", win["ec"]);
			Assert.Contains("\"difficulty\"=\"hard\"", win["el"]);
		}
	}

	[Fact]
	public void AnalyticsHitsGoOutOneAtATimeAndAFailedOneIsLoggedAndDropped()
	{
		using (new GameWorld())
		{
			Db();
			var errors = new List<string>();
			IgApp app = IgApp.i;
			Application.RegisterLogCallback((text, trace, type) => { if (type == LogType.Error) errors.Add(text); });
			Analytics("StartSession");
			Analytics("EndSession");
			object analytics = Analytics("i");

			// While one hit is asked for (a request the test holds), the others wait in the queue.
			Engine.networkReachable = true;
			var held = new WWW("file:///");
			GameWorld.Set(held, "request", new System.Threading.Tasks.TaskCompletionSource<bool>().Task);
			GameWorld.Set(analytics, "request", held);
			GameWorld.Frames(30);
			Assert.Equal(2, Hits().Count);

			// A request that fails is logged and dropped; offline the next hit stays queued.
			Engine.networkReachable = false;
			GameWorld.Set(analytics, "request", new WWW("file:///no-such-file"));
			GameWorld.Frames(30);
			Assert.Null(GameWorld.Get(analytics, "request"));
			Assert.Equal(2, Hits().Count);
			Assert.Single(errors, e => e.StartsWith("GoogleAnalytics - "));
		}
	}
}
