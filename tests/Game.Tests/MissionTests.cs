using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Jobs 9-12: the mission script, the pause menu, the mission end and its reward, the turn-start save.</summary>
public class MissionTests : IDisposable
{
	// The mission parameters, the unit list and the level save's hooks are statics the world doesn't clear.
	public void Dispose()
	{
		IgMissionLoader.Parameters = null;
		IgUnit.units = new IgUnit[0];
		LevelSerializer.storeLevel = null;
		LevelSerializer.restoreLevel = null;
		LevelSerializer.missionName = null;
	}

	// The game runs the script's hooks, the script moves the camera and hears a game event, and ends the mission in victory.
	[Fact]
	public void MissionScriptRunsItsHooksAndEndsTheMissionInVictory()
	{
		using (new GameWorld())
		{
			MissionScene m = new MissionScene();
			m.Unit(100, 100);
			m.script.startCamera = new IgCameraZoom(0.1f, 0.5f);
			m.Begin(IgMissionDifficulty.NORMAL);
			Assert.Equal(BrideRiaState.COMBAT, m.game.gameState);
			Assert.Equal(new[] { "init", "init done", "start", "camera done" }, m.script.calls);
			Assert.InRange(m.script.cameraFrames, 25, 40);
			Assert.Equal(0.1f, m.script.cameraZoom, 3);

			m.ui.OnEndTurn();
			Assert.True(GameWorld.Frames(() => m.script.calls.Count == 5, 300));
			Assert.Equal("turn 0 Team2", m.script.calls[4]);

			int money = IgPlayerProfile.i.money;
			BrideRiaEvent.Fire(new BrideRiaEvent.Switch());
			Assert.True(GameWorld.Frames(() => m.script.calls.Last().StartsWith("stopped"), 300));
			Assert.Equal(new[] { "switch", "stopped True" }, m.script.calls.Skip(5));
			Assert.Equal(BrideRiaState.VICTORY, m.game.gameState);
			Assert.Equal(3, m.game.reward.rating);
			Assert.NotEqual(0, m.game.reward.totalMoney);
			Assert.Equal(money + m.game.reward.totalMoney, IgPlayerProfile.i.money);
		}
	}

	// A defeat that lands after a victory request wins; the script's victory ends unconfirmed.
	[Fact]
	public void LastAllyDeathAfterAVictoryRequestEndsInDefeat()
	{
		using (new GameWorld())
		{
			MissionScene m = new MissionScene();
			IgUnit unit = m.Unit(0, 100);
			m.Begin(IgMissionDifficulty.NORMAL);
			BrideRiaEvent.Fire(new BrideRiaEvent.Switch());
			BrideRiaEvent.Fire(new BrideRiaEvent.Death { victim = unit });
			Assert.False(m.game.StopCombat(BrideRiaState.SURRENDER));
			Assert.True(GameWorld.Frames(() => m.script.calls.Last().StartsWith("stopped"), 300));
			Assert.Equal("stopped False", m.script.calls.Last());
			Assert.Equal(BrideRiaState.DEFEAT, m.game.gameState);
			Assert.Equal(m.vars.reward_mod_loose, m.game.reward.modFactor);
		}
	}

	// A unit reaching a waypoint and then stepping on a switch: both reach the script, and the switch ends the mission.
	[Fact]
	public void WaypointAndSwitchRaiseTheirEventsToTheScript()
	{
		using (new GameWorld())
		{
			MissionScene m = new MissionScene();
			IgUnit unit = m.Unit(100, 100);
			m.Begin(IgMissionDifficulty.NORMAL);
			GameObject marker = new GameObject("marker");
			IgWaypoint waypoint = MissionScene.Trigger<IgWaypoint>(new Vector3(2.5f, 0, 3.5f), w => w.marker = marker);
			IgSwitch lever = null;
			MissionScene.Trigger<IgCellTrigger>(new Vector3(5.5f, 0, 5.5f), t =>
			{
				lever = t.gameObject.AddComponent<IgSwitch>();
				lever.trigger = t;
			});
			Assert.True(marker.activeSelf);
			int calls = m.script.calls.Count;

			MissionScene.Step(unit, new IgCoord(3, 2));
			Assert.True(waypoint.CheckUnit(unit));
			MissionScene.Step(unit, new IgCoord(5, 5));
			Assert.True(lever.state);
			Assert.Same(unit, lever.GetOperator());
			Assert.True(GameWorld.Frames(() => m.script.calls.Last().StartsWith("stopped"), 300));
			Assert.Equal(new[] { "enter IgWaypoint", "exit IgWaypoint", "switch", "enter IgCellTrigger", "stopped True" }, m.script.calls.Skip(calls));
			Assert.Equal(BrideRiaState.VICTORY, m.game.gameState);
		}
	}

	// The player turn start saves the mission (through the store hooks IgApp.Awake sets after the licence
	// gate); after the turn ends and the AI's empty side passes, the next player turn saves again, and it reads back.
	[Fact]
	public void PlayerTurnStartSavesTheMission()
	{
		using (new GameWorld())
		{
			LevelSerializer.storeLevel = IgEncrypt.EncryptedLevelStore;
			LevelSerializer.restoreLevel = IgEncrypt.EncryptedLevelRestore;
			MissionScene m = new MissionScene();
			m.Unit(100, 100);
			IgAi.i.enableAi = true;
			m.Begin(IgMissionDifficulty.NORMAL);
			Assert.True(GameWorld.Frames(() => BrideRia.CheckCanContinueGame(), 60));
			BrideRia.ClearContinueGame();

			m.ui.OnEndTurn();
			Assert.True(GameWorld.Frames(() => BrideRia.CheckCanContinueGame(), 600));
			Assert.Equal(new[] { "turn 0 Team2", "turn 1 Team1" }, m.script.calls.Skip(4));
			LevelSerializer.LevelData data = LevelSerializer.DeserializeLevelData(IgPrefs.GetString(BrideRia.saveGameProperty));
			Assert.Equal("m1_scene", data.Name);
			Assert.Equal("m1", data.Mission);
		}
	}

	// The menu button pauses the game and brings the menu in; its resume button dismisses it and resumes.
	[Fact]
	public void PauseMenuResumeButtonResumesTheGame()
	{
		using (new GameWorld())
		{
			MissionScene m = new MissionScene();
			m.Unit(100, 100);
			m.Begin(IgMissionDifficulty.NORMAL);
			string events = "";
			m.menu.panel.onBroughtIn += () => events += "in ";
			m.menu.panel.onDismissed += () => events += "out ";

			m.ui.OnMenu();
			Assert.True(m.game.isPaused);
			Assert.Equal(BrideRiaPauseMenu.StateEnum.MAIN, m.menu.CurrentState);
			Engine.Frame();
			Assert.Equal("", events);
			Assert.True(GameWorld.Frames(() => events == "in ", 60));

			MissionScene.Tap(m.menu.resumeButton);
			Assert.False(m.game.isPaused);
			Assert.Equal(BrideRiaPauseMenu.StateEnum.HIDE, m.menu.CurrentState);
			Assert.True(GameWorld.Frames(() => events == "in out ", 60));
		}
	}

	// The pause menu opened while a completed task is still being struck out; after resuming, the next task comes out.
	[Fact]
	public void PauseMenuDuringATaskStrikeLetsTheNextTaskOut()
	{
		using (new GameWorld())
		{
			MissionScene m = new MissionScene();
			m.Unit(100, 100);
			m.Begin(IgMissionDifficulty.NORMAL);
			// The task text with its localizer and renderer, as the panel's prefab has them.
			IgTaskPanelUI panel = m.ui.TaskPanel;
			panel.textLoc = panel.text.gameObject.AddComponent<IgLocalized>();
			panel.text.gameObject.AddComponent<MeshRenderer>();
			m.ui.SetNewTask(IgLocTag.GUI_DIALOG_YES, null);
			Assert.True(GameWorld.Frames(() => panel.isPulledOut, 300));
			m.ui.SetTaskComplete();
			m.ui.OnMenu();
			MissionScene.Tap(m.menu.resumeButton);

			m.ui.SetNewTask(IgLocTag.GUI_DIALOG_NO, null);
			Assert.True(GameWorld.Frames(() => panel.isPulledOut && panel.text.Text == "No", 600));
		}
	}

	// Surrender stops combat as a surrender, takes the surrender penalty and shows the end screen.
	[Fact]
	public void PauseMenuSurrenderEndsTheMissionWithThePenalty()
	{
		using (new GameWorld())
		{
			MissionScene m = new MissionScene();
			m.Unit(100, 100);
			m.Begin(IgMissionDifficulty.NORMAL);
			bool endScreen = false;
			m.ui.MissionEnd.onBroughtIn += () => endScreen = true;
			m.ui.OnMenu();
			MissionScene.Tap(m.menu.surrenderButton);
			Assert.True(GameWorld.Frames(() => endScreen, 300));
			Assert.Equal(BrideRiaState.SURRENDER, m.game.gameState);
			Assert.Equal(m.vars.reward_mod_surrender, m.game.reward.modFactor);
			Assert.Equal(0, m.game.reward.rating);
		}
	}

	// Restart and back-to-missions ask first; "no" opens the menu again; "yes" commits the profile, clears the
	// save and, through the loading screen, reloads the mission's level or loads the main menu.
	[Theory]
	[InlineData("restartButton", "m1_scene")]
	[InlineData("missionsButton", "MainMenu_end_version")]
	public void PauseMenuRestartAndMissionsAskFirst(string button, string level)
	{
		using (new GameWorld())
		{
			MissionScene m = new MissionScene();
			m.Unit(100, 100);
			m.Begin(IgMissionDifficulty.NORMAL);
			// The loading screen, gone as the difficulty choice leaves it, and the icons its skill tips show.
			new GameObject("icons").AddComponent<IgIconsManager>();
			IgLoadingUI loading = ((GameObject)UnityEngine.Object.Instantiate(Program.LoadingUIPrefab())).GetComponent<IgLoadingUI>();
			loading.Dismiss();
			Assert.True(GameWorld.Frames(() => !loading.isActive, 60));
			m.ui.OnMenu();
			Assert.False(m.box.mbox.no.activeSelf);
			Component control = (Component)typeof(BrideRiaPauseMenu).GetField(button).GetValue(m.menu);
			MissionScene.Tap(control);
			Assert.Equal(BrideRiaPauseMenu.StateEnum.HIDE, m.menu.CurrentState);
			Assert.True(m.box.mbox.no.activeSelf);

			MissionScene.Tap(m.box.mbox.no.transform);
			Assert.True(GameWorld.Frames(() => m.menu.CurrentState == BrideRiaPauseMenu.StateEnum.MAIN, 5));
			Assert.False(m.box.isActive);
			Assert.True(m.game.isPaused);

			IgPrefs.SetString(BrideRia.saveGameProperty, "saved");
			m.game.reward.lootChest = "chest_gold";
			MissionScene.Tap(control);
			MissionScene.Tap(m.box.mbox.yes.transform);
			Assert.True(GameWorld.Frames(() => Application.loadedLevelName == level, 600));
			Assert.Equal("chest_gold", IgPlayerProfile.i.loot(0));
			Assert.Equal("", IgPrefs.GetString(BrideRia.saveGameProperty));
			Assert.True(m.game == null);
		}
	}

	// The stars and the reward by the rules.
	[Theory]
	[InlineData(100, 100, true, 3)]
	[InlineData(100, 100, false, 2)]
	[InlineData(40, 100, true, 2)]
	[InlineData(0, 100, true, 1)]
	public void VictoryStarsFollowTheTeamsHealth(int health, int maxHealth, bool maxReward, int stars)
	{
		using (new GameWorld())
		{
			MissionScene m = new MissionScene();
			m.Unit(100, 100);
			m.Unit(health, maxHealth);
			m.script.maxReward = maxReward;
			m.Begin(IgMissionDifficulty.HARD);
			m.game.CalculateReward(BrideRiaState.VICTORY);
			Assert.Equal(stars, m.game.reward.rating);
			float[] mods = { m.vars.reward_mod_onestar, m.vars.reward_mod_twostar, m.vars.reward_mod_threestar };
			Assert.Equal(mods[stars - 1], m.game.reward.modFactor);
			Assert.Equal(400, m.game.reward.bonusMoney);
			Assert.Equal(stars == 3 ? "coins" : null, m.game.reward.sreward);
		}
	}

	// The last enemy killed drops a chest; it goes to the first free loot slot; with all LOOT_CAP slots taken it is lost.
	[Theory]
	[InlineData(1, 1)]
	[InlineData(3, -1)]
	public void ChestGoesToTheFirstFreeLootSlot(int taken, int place)
	{
		using (new GameWorld())
		{
			MissionScene m = new MissionScene();
			m.Unit(100, 100);
			IgDatabase db = IgSingletonClassic<IgDatabase>.i;
			GameWorld.Set(db, "stats", db.Stats().Append(CombatScene.Stat("bad", 10, 0, 6, 1, null)).ToArray());
			GameWorld.Set(db, "loot", new System.Collections.Generic.List<IgDatabase.Loot> { new IgDatabase.Loot { id = "chest_gold", type = IgDatabase.LootType.Chest, drop_chance = 1 } });
			m.Begin(IgMissionDifficulty.HARD);
			for (int i = 0; i < taken; i++)
				IgPlayerProfile.i.SetLoot(i, "chest_brown");
			IgGrid grid = new GameObject("Grid").AddComponent<IgGrid>();
			grid.Init(1f);
			grid.AddCellAt(0, 0);
			IgUnit enemy = CombatScene.Unit("bad", IgUnit.Side.Team2, 0, 0);

			enemy.Kill(IgUnit.DieReason.Attack);
			Assert.Equal("chest_gold", m.game.reward.lootChest);
			m.game.ApplyReward(BrideRiaState.DEFEAT, "m1");
			Assert.Equal(place, m.game.reward.place);
			Assert.Equal(place, Enumerable.Range(0, IgPlayerProfile.LOOT_CAP).ToList().FindIndex(i => IgPlayerProfile.i.loot(i) == "chest_gold"));
		}
	}
}
