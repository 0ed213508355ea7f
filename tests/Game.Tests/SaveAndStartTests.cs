using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

/// <summary>
/// Jobs: start, continue a saved mission, auto-save, profile and options,
/// debug report, exit and what the cloud save does without Steam.
/// </summary>
public class SaveAndStartTests : IDisposable
{
	// The level save's hooks and IgStartGame's "skip resources" flag are statics outside the game's singletons.
	public void Dispose()
	{
		GameWorld.SetStatic(typeof(IgApp), "needLoadResources", true);
		LevelSerializer.storeLevel = null;
		LevelSerializer.restoreLevel = null;
		LevelSerializer.missionName = null;
	}

	// A database with only the five units the first profile equips.
	static IgDatabase Database()
	{
		IgDatabase db = GameWorld.Database();
		GameWorld.Set(db, "stats", Array.ConvertAll(GameWorld.firstProfileUnits, id => new IgDatabase.Stat { id = id, resources = new IgDatabase.Stat.Resources() }));
		return db;
	}

	// A level save as BrideRia.SaveMission writes it, through the store hook that IgApp.Awake sets after the gate.
	static string SaveLevel(string scene, string mission)
	{
		LevelSerializer.storeLevel = IgEncrypt.EncryptedLevelStore;
		LevelSerializer.restoreLevel = IgEncrypt.EncryptedLevelRestore;
		new GameObject("Unit").AddComponent<StoreInformation>();
		LevelSerializer.missionName = mission;
		string save = LevelSerializer.SerializeLevel(false, scene);
		IgPrefs.SetString(BrideRia.saveGameProperty, save);
		IgPrefs.Flush();
		return save;
	}

	static void Tap(UIButton button)
	{
		POINTER_INFO ptr = new POINTER_INFO();
		ptr.evt = POINTER_INFO.INPUT_EVENT.TAP;
		button.OnInput(ref ptr);
	}

	// With no Steam the start ends in the game's own quit at the licence gate.
	[Fact]
	public void StartEndsAtTheLicenceGate()
	{
		using (new GameWorld())
		{
			Database();
			Program.StartScene();
			int frames = Engine.Run(600);
			Assert.True(Engine.quitRequested);
			Assert.True(frames < 10, "frames: " + frames);
			Assert.True(IgSingletonMonoBehaviourAuto<IgApp>.isInstantiated);
			Assert.NotEqual("MainMenu_end_version", Application.loadedLevelName);
			// The achievements list was read from the shipped text file (a missing one throws in the constructor).
			Assert.NotNull(Resources.Load("Data/Achievements.json") as TextAsset);
			Assert.True(IgSingletonClassic<IgAchievementsManager>.isInstantiated);
		}
	}

	// A saved level is offered on start when tries > 0; "main menu" in the dialog clears it.
	[Fact]
	public void SavedMissionIsOfferedAndMainMenuClearsIt()
	{
		using (new GameWorld())
		{
			Database();
			SaveLevel("Mission1", "m1");
			PlayerPrefs.SetInt("_TRY_LOAD_GAME_", 1);
			IgStartGame start = Program.StartScene();
			bool offered = false;
			start.dialog.onBroughtIn += () => offered = true;
			Assert.True(GameWorld.Frames(() => offered, 600));

			Tap(start.dialog.transform.Find("OnMainMenu").GetComponent<UIButton>());
			Assert.True(GameWorld.Frames(() => PlayerPrefs.GetString(BrideRia.saveGameProperty) == "", 600));
			Assert.False(BrideRia.CheckCanContinueGame());
			Assert.Equal(0, BrideRia.GetContinueGameTries());
		}
	}

	// The continue counters: a load that started and never finished counts as failed.
	[Theory]
	[InlineData(0, 3, 3)]
	[InlineData(1, 3, -1)]
	public void ContinueTries(int failed, int tries, int expected)
	{
		using (new GameWorld())
		{
			PlayerPrefs.SetInt("_FAIL_LOAD_GAME_", failed);
			PlayerPrefs.SetInt("_TRY_LOAD_GAME_", tries);
			Assert.Equal(expected, BrideRia.GetContinueGameTries());
		}
	}

	// A save that doesn't decrypt is not offered, and continuing it clears it and goes to the menu.
	[Fact]
	public void BrokenSaveIsRefusedAndCleared()
	{
		using (new GameWorld())
		{
			Database();
			string save = SaveLevel("Mission1", "m1");
			Assert.True(BrideRia.CheckCanContinueGame());
			IgPrefs.SetString(BrideRia.saveGameProperty, save.Substring(0, save.Length - 8) + "AAAAAAA=");
			Assert.False(BrideRia.CheckCanContinueGame());

			UnityEngine.Object.Instantiate(Program.LoadingUIPrefab());
			string scene;
			BrideRia.ContinueGameLoad(0f, out scene);
			Assert.Null(scene);
			Assert.Equal("", PlayerPrefs.GetString(BrideRia.saveGameProperty));
			Assert.True(GameWorld.Frames(() => Application.loadedLevelName == "MainMenu_end_version", 600));
		}
	}

	// A mission that the game saved at a player turn start is continued from the start (no tries yet: at
	// once). Once tapped past the loading screen it runs again: combat, not paused, the profile as it was saved,
	// the units spawned from the template back where they were, and an ended turn goes to the enemy, which acts,
	// and back.
	[Fact]
	public void SavedMissionContinuesFromTheStart()
	{
		using (var world = new GameWorld())
		{
			LevelSerializer.storeLevel = IgEncrypt.EncryptedLevelStore;
			LevelSerializer.restoreLevel = IgEncrypt.EncryptedLevelRestore;
			MissionScene m = Level();
			m.Begin(IgMissionDifficulty.NORMAL);
			Assert.True(GameWorld.Frames(() => IgInput.i.IsEnabled, 60));
			// The sniper walks into the enemy's sight (a tap and a double tap), the enemy's turn shoots it, the next
			// turn start saves.
			CombatTests.TapTwice(4, 0);
			Assert.True(GameWorld.Frames(() => IgUnit.units[0].taskQueue.IsEmpty, 600));
			m.ui.OnEndTurn();
			Assert.True(GameWorld.Frames(() => IgCombat.i.turn == 1 && IgInput.i.IsEnabled, 3000));
			Assert.True(BrideRia.CheckCanContinueGame());
			IgUnit[] saved = IgUnit.units.OrderBy(u => u.side).ToArray();
			var cells = saved.Select(u => u.coord).ToArray();
			var health = saved.Select(u => u.health).ToArray();
			int money = IgPlayerProfile.i.money;
			IgPlayerProfile.i.AddMoneyMain(300);
			IgPlayerProfile.i.Save(false);
			IgPrefs.Flush();

			world.Restart();
			Database();
			// The template asset, which the continue registers before the level loads.
			CombatTests.Asset("Prefabs/CHA_Template", typeof(StoreInformation), typeof(IgUnit));
			Program.StartScene();
			// Behind the licence gate, IgApp.Awake keeps the app across level loads.
			UnityEngine.Object.DontDestroyOnLoad(IgApp.i.gameObject);
			Assert.True(GameWorld.Frames(() => Application.loadedLevelName == "m1_scene", 600));
			m = Level();
			bool shown = false;
			IgLoadingUI.i.tapToContinue.onBroughtIn += () => shown = true;
			Assert.True(GameWorld.Frames(() => shown, 600));
			Tap(IgLoadingUI.i.tapToContinue.transform.Find("OnContinue").GetComponent<UIButton>());
			Assert.True(GameWorld.Frames(() => !m.game.isPaused, 600));
			Assert.Equal(BrideRiaState.COMBAT, m.game.gameState);
			Assert.Equal(money, IgPlayerProfile.i.money);
			IgUnit[] units = IgUnit.units.OrderBy(u => u.side).ToArray();
			Assert.Equal(cells, units.Select(u => u.coord));
			Assert.Equal(health, units.Select(u => u.health));

			m.ui.OnEndTurn();
			Assert.True(GameWorld.Frames(() => IgCombat.i.turn == 2, 3000));
			Assert.True(units[0].health < health[0]);
			Assert.Equal(new[] { "turn 1 Team2", "turn 2 Team1" }, m.script.calls.Skip(6));
		}
	}

	// The mission's level as its scene holds it, the stored objects with their ids.
	static MissionScene Level()
	{
		MissionScene m = CombatTests.SpawnedLevel(new IgCoord(0, 0), new IgCoord(7, 0));
		// Tough enough to trade shots for two turns.
		foreach (IgDatabase.Stat stat in IgSingletonClassic<IgDatabase>.i.Stats().Where(s => s.id == "CHA_Sniper_1" || s.id == "bad"))
			stat.health = 100;
		foreach (StoreInformation si in m.game.GetComponentsInChildren<StoreInformation>(true))
			si.Id = si.name;
		return m;
	}

	// The error log goes to the first missing error<n>.log, else replaces the oldest one.
	[Theory]
	[InlineData(-1, 3)]
	[InlineData(1, 1)]
	public void ErrorLogsRotate(int missing, int expected)
	{
		using (new GameWorld())
		{
			for (int i = 0; i < 5; i++)
			{
				string path = Path.Combine(Application.persistentDataPath, "error" + i + ".log");
				File.WriteAllText(path, "old");
				File.SetLastWriteTime(path, DateTime.Now.AddHours(i == 3 ? -2 : -1));
			}
			if (missing >= 0)
				File.Delete(Path.Combine(Application.persistentDataPath, "error" + missing + ".log"));

			// IgApp.Awake opens the log (before the licence gate).
			Assert.NotNull(IgApp.i);
			Assert.EndsWith("error" + expected + ".log", IgDebugReport.logFilePath);
			UnityEngine.Debug.LogError("new entry");
			string text = File.ReadAllText(IgDebugReport.logFilePath);
			Assert.DoesNotContain("old", text);
			Assert.Contains("new entry", text);
		}
	}

	// The main menu's exit button asks first; yes quits: the quit is held while DelayedQuit waits on the
	// analytics queue (empty: no session starts behind the gate), then onQuit saves the profile and the loop ends.
	[Fact]
	public void QuitSavesTheProfile()
	{
		using (var world = new GameWorld())
		{
			Database();
			IgSingletonClassic<IgPlayerProfile>.i.AddMoneyMain(500);
			int quits = 0;
			IgApp.i.onQuit += () => quits++;
			IgMessageBoxDialog box = MenuKit.MessageBox();
			IgDemoMainMenu_Logic menu = MenuKit.MainMenu();
			// The test begins behind the licence gate: the quit IgApp.Awake asked for there is not the one under test.
			typeof(Engine).GetProperty("quitRequested").SetValue(null, false);

			MenuKit.Press(menu.exitButton);
			GameWorld.Frames(20);
			Assert.True(box.IsShow);
			Assert.False(Engine.quitRequested);

			// The dialog's second button answers yes here (IgMessageBoxDialog.ShowYesNo).
			MenuKit.Press(box.dialogButons[0].noBtn);
			int frames = Engine.Run(600);
			Assert.Equal(1, quits);
			Assert.True(frames > 1 && frames < 600, "frames: " + frames);

			world.Restart();
			Database();
			Assert.Equal(500, IgSingletonClassic<IgPlayerProfile>.i.money);
		}
	}

	// The exit with hits queued: while a hit is in flight the quit waits, ending when the request is done (released
	// after 1 s) or after 5 s of game time; the session-end hit is queued. Offline, IsProcessing is false at once.
	// The hit in flight is a WWW held on a task the test completes, so nothing goes out on the network.
	[Theory]
	[InlineData(1f, true, 1f)]
	[InlineData(0f, true, 5f)]
	[InlineData(0f, false, 0f)]
	public void QuitWaitsForTheAnalyticsQueue(float release, bool online, float expected)
	{
		using (new GameWorld())
		{
			Engine.networkReachable = online;
			Database();
			Type statistics = typeof(IgApp).Assembly.GetType("IgStatistics");
			object analytics = typeof(IgApp).Assembly.GetType("IgGoogleAnalytics").BaseType.GetProperty("i").GetValue(null);
			var inFlight = new TaskCompletionSource<bool>();
			var request = new WWW("file:///");
			GameWorld.Set(request, "request", inFlight.Task);
			GameWorld.Set(analytics, "request", request);
			if (release > 0f)
				IgApp.i.StartCoroutine(Release(inFlight, release));
			else
				statistics.GetMethod("StartSession").Invoke(null, null);

			float seconds = Engine.Run(600) * Engine.frameStep;
			Assert.InRange(seconds, expected, expected + 0.15f);
			if (release == 0f)
				Assert.EndsWith("sc=end", Encoding.UTF8.GetString(((Queue<WWWForm>)GameWorld.Get(analytics, "requestsQueue")).Last().data));
		}
	}

	static IEnumerator Release(TaskCompletionSource<bool> inFlight, float after)
	{
		yield return new WaitForSeconds(after);
		inFlight.SetResult(true);
	}

	// Without Steam, the cloud header keeps the version and time; with no cloud, local data stays.
	[Fact]
	public void CloudHeaderReadsBack()
	{
		using (new GameWorld())
		{
			MethodInfo make = typeof(IgPrefs).GetMethod("MakeCloudDataHeader", BindingFlags.Static | BindingFlags.NonPublic);
			MethodInfo parse = typeof(IgPrefs).GetMethod("ParseCloudDataHeader", BindingFlags.Static | BindingFlags.NonPublic);
			DateTime time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
			string header = (string)make.Invoke(null, new object[] { time });
			object[] args = { header + "payload", 0, DateTime.MinValue };
			Assert.True((bool)parse.Invoke(null, args));
			Assert.Equal(IgApp.bundleVersionNumber, args[1]);
			Assert.Equal(time, args[2]);
			Assert.Equal(DateTimeKind.Utc, ((DateTime)args[2]).Kind);
			Assert.False((bool)parse.Invoke(null, new object[] { "XXXX" + header.Substring(4), 0, DateTime.MinValue }));
			Assert.False((bool)parse.Invoke(null, new object[] { header.Substring(0, 10), 0, DateTime.MinValue }));

			Assert.False(IgPrefs.DataInCloudIsNewest());
			Assert.True(IgPrefs.CanReplaceDataInCloud());
		}
	}

	// The profile (through IgPrefs, encrypted) and the options (PlayerPrefs) come back after a restart.
	[Fact]
	public void ProfileAndOptionsComeBackAfterARestart()
	{
		using (var world = new GameWorld())
		{
			Database();
			IgSingletonClassic<BrideRiaOptions>.i.musicVolume = 3;
			IgSingletonClassic<BrideRiaOptions>.i.Save();
			IgSingletonClassic<IgPlayerProfile>.i.AddMoneyMain(1234);
			IgSingletonClassic<IgPlayerProfile>.i.Save(false);
			IgPrefs.Flush();

			string stored = PlayerPrefs.GetString(IgPlayerProfile.PREFS_KEY);
			Assert.True(IgEncrypt.IsEncrypted(stored));
			bool isBinary;
			string plain = Encoding.UTF8.GetString(IgEncrypt.DecryptIfNeed(stored, out isBinary));
			Assert.Contains("1234", plain);
			Assert.DoesNotContain(plain, stored);

			world.Restart();
			Database();
			Assert.Equal(3, IgSingletonClassic<BrideRiaOptions>.i.musicVolume);
			Assert.Equal(1234, IgSingletonClassic<IgPlayerProfile>.i.money);
		}
	}
}
