using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Test helper: the smallest mission scene the mission flow needs (the editor would build it): the game object
/// with BrideRia and its "CombatUI" child, the combat, camera, input and AI objects, the pause menu, and a
/// mission script that records what the game calls on it. Database records come from GameWorld.Database().
/// </summary>
public sealed class MissionScene
{

	public IgDatabase.GeneralVariables vars;
	public BrideRia game;
	public IgCombatUI ui;
	public BrideRiaPauseMenu menu;
	public IgMessageBox box;
	public TestScript script;

	/// <summary>The database records the profile (first-run inventory) and the reward read.</summary>
	public static IgDatabase Database(out IgDatabase.Mission mission, out IgDatabase.GeneralVariables vars)
	{
		IgDatabase db = GameWorld.Database();
		List<IgDatabase.Stat> stats = new List<IgDatabase.Stat>();
		foreach (string id in GameWorld.firstProfileUnits)
			stats.Add(new IgDatabase.Stat { id = id, resources = new IgDatabase.Stat.Resources { ammunition = new string[0] } });
		GameWorld.Set(db, "stats", stats.ToArray());
		mission = new IgDatabase.Mission { ident = "m1", scene = "m1_scene" };
		GameWorld.Set(db, "missions", new[] { mission });
		vars = new IgDatabase.GeneralVariables { reward_mod_onestar = -50, reward_mod_twostar = 0, reward_mod_threestar = 50, reward_mod_loose = -80, reward_mod_surrender = -100, reward_mod_coins = 700 };
		GameWorld.Set(db, "generalVariables", vars);
		GameWorld.Set(db, "missionVariables", new[] { new IgDatabase.MissionVariables { id = "default", reward_bonus_casual = 100, reward_bonus_easy = 200, reward_bonus_normal = 300, reward_bonus_hard = 400 } });
		return db;
	}

	public MissionScene()
	{
		IgDatabase.Mission mission;
		Database(out mission, out vars);
		IgUnit.units = new IgUnit[0];
		// What the mission list leaves for the mission scene (IgMissionLoader.LoadMission).
		GameWorld.SetStatic(typeof(IgMissionLoader), "parameters", new IgMissionParameters { mission = mission, team = new IgUnitDesc[0] });
		// The level IgApp loaded for it (IgMissionLoader.LockAndLoad; its Awake stops at the licence gate before taking it).
		GameWorld.Set(IgApp.i, "lastLoadedLevel", mission.scene);
		GameObject root = new GameObject("Mission");
		root.SetActive(false);
		root.AddComponent<StoreInformation>();
		game = root.AddComponent<BrideRia>();
		GameObject uiGo = Child(root, "CombatUI");
		uiGo.AddComponent<Camera>();
		uiGo.AddComponent<UIPanelManager>();
		ui = uiGo.AddComponent<IgCombatUI>();
		// What IgCombatUI.Start would take from its prefabs (it stops at the first one it lacks).
		GameWorld.Set(ui, "Panels", uiGo.GetComponent<UIPanelManager>());
		ui.MainPanel = Part<UIPanel>(uiGo, "MainPanel");
		ui.MissionEnd = Part<UIPanel>(uiGo, "MissionEnd");
		ui.UnitActions = Part<IgUnitActionsUI>(uiGo, "UnitActions");
		ui.UnitArrows = Part<IgUnitArrowsUI>(uiGo, "UnitArrows");
		ui.UnitArrows.gameObject.AddComponent<MeshRenderer>().material = new Material((Shader)null);
		ui.UnitArrowsOnSpawns = Part<IgUnitArrowsUI>(uiGo, "UnitArrowsOnSpawns");
		ui.UnitArrowsOnSpawns.gameObject.AddComponent<MeshRenderer>().material = new Material((Shader)null);
		ui.UnitMoveCost = Part<IgUnitMoveCostUI>(uiGo, "UnitMoveCost");
		ui.NextTurnButton = Part<IgNextTurnUI>(uiGo, "NextTurn", "button");
		ui.NextTurnButton.gameObject.AddComponent<Animation>();
		ui.NextTurnNotification = Part<IgNextTurnNotificationUI>(uiGo, "NextTurnNotification", "panel", "control");
		ui.Notification = Part<IgNotificationUI>(uiGo, "Notification");
		FieldInfo panels = typeof(IgNotificationUI).GetField("panels", BindingFlags.Instance | BindingFlags.NonPublic);
		Array items = Array.CreateInstance(panels.FieldType.GetElementType(), 2);
		for (int i = 0; i < 2; i++)
			items.SetValue(Fill(Activator.CreateInstance(items.GetType().GetElementType(), true), Child(ui.Notification.gameObject, "p" + i), "panel", "panelControl"), i);
		panels.SetValue(ui.Notification, items);
		ui.TaskPanel = Part<IgTaskPanelUI>(uiGo, "TaskPanel", "panel", "control", "text");
		ui.CounterPanel = Part<IgTaskPanelUI>(uiGo, "CounterPanel", "panel", "control", "text");
		menu = ui.IngameMenu = Part<BrideRiaPauseMenu>(uiGo, "PauseMenu", "panel");
		foreach (string b in new[] { "resumeButton", "restartButton", "missionsButton", "surrenderButton", "backButton" })
		{
			GameObject go = Child(menu.panel.gameObject, b);
			go.AddComponent<UIButton>();
			typeof(BrideRiaPauseMenu).GetField(b).SetValue(menu, go.AddComponent<IgGUIInputHelper>());
		}
		GameObject combatGo = Child(root, "Combat");
		combatGo.AddComponent<StoreInformation>();
		combatGo.AddComponent<IgCombat>();
		GameObject camGo = Child(root, "Camera");
		camGo.AddComponent<Camera>();
		IgCamera camera = camGo.AddComponent<IgCamera>();
		camera.common = new IgCamera.CommonParams();
		camera.motion = new IgCamera.MotionParams();
		camera.focus = new IgCamera.FocusParams();
		camera.userControl = new IgCamera.UserControlParams();
		Child(root, "Input").AddComponent<IgInput>();
		GameObject ai = Child(root, "Ai");
		ai.AddComponent<StoreInformation>();
		ai.AddComponent<IgAi>();
		Child(root, "GUIManager").AddComponent<IgGUIManager>();
		// The confirmation box; its buttons call the box's ButtonYes/ButtonNo by name, as the editor sets them.
		GameObject boxGo = Child(root, "MessageBox");
		boxGo.AddComponent<UIPanel>();
		box = boxGo.AddComponent<IgMessageBox>();
		box.panel = boxGo.GetComponent<UIPanel>();
		box.mbox = Part<IgMainMenu_Logic_SmallOkno>(boxGo, "Okno", "parent", "head", "text");
		foreach (string b in new[] { "yes", "no" })
		{
			GameObject go = Child(box.mbox.parent, b);
			UIButton button = go.AddComponent<UIButton>();
			button.scriptWithMethodToInvoke = box.mbox;
			button.methodToInvoke = b == "yes" ? "ButtonYes" : "ButtonNo";
			typeof(IgMainMenu_Logic_SmallOkno).GetField(b).SetValue(box.mbox, go);
		}
		GameObject s = Child(root, "_mission_");
		s.AddComponent<StoreInformation>();
		script = s.AddComponent<TestScript>();
		root.SetActive(true);
	}

	/// <summary>A child object with a T, its named fields each given a child object with a component of the field's type.</summary>
	static T Part<T>(GameObject parent, string name, params string[] fields) where T : Component
	{
		GameObject go = Child(parent, name);
		return (T)Fill(go.AddComponent<T>(), go, fields);
	}

	static object Fill(object target, GameObject parent, params string[] fields)
	{
		foreach (string name in fields)
		{
			FieldInfo f = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			GameObject go = f.FieldType == typeof(GameObject) ? Child(parent, name) : null;
			f.SetValue(target, go != null ? (object)go : Child(parent, name).AddComponent(f.FieldType));
		}
		return target;
	}

	static GameObject Child(GameObject parent, string name)
	{
		GameObject go = new GameObject(name);
		go.transform.parent = parent.transform;
		return go;
	}

	/// <summary>Runs the mission script's init (over frames), then does what the loading screen's buttons do:
	/// picks the difficulty and starts the mission, until combat runs.</summary>
	public void Begin(IgMissionDifficulty difficulty)
	{
		GameWorld.Frames(() => script.calls.Contains("init done"), 10);
		game.InitMission(difficulty);
		game.StartMission();
		GameWorld.Frames(() => game.gameState == BrideRiaState.COMBAT, 120);
	}

	/// <summary>A tap on the control, through the toolkit's input entry.</summary>
	public static void Tap(Component control)
	{
		AutoSpriteControlBase c = control.GetComponent<AutoSpriteControlBase>();
		POINTER_INFO ptr = new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.TAP, targetObj = c, pressObject = c };
		c.OnInput(ref ptr);
	}

	/// <summary>A player unit with the given health (its object stays inactive: no model, no grid).</summary>
	public IgUnit Unit(int health, int maxHealth)
	{
		GameObject go = new GameObject("unit");
		go.SetActive(false);
		IgUnit u = go.AddComponent<IgUnit>();
		u.overrideHealth = maxHealth;
		object state = GameWorld.Get(u, "state");
		state.GetType().GetField("health").SetValue(state, health);
		GameWorld.Set(u, "state", state);
		IgCombat.i.AddToPlayerTeam(u, true);
		return u;
	}

	/// <summary>A cell trigger of type T over the cell at the position (on a grid of 1-unit cells, added once the mission runs).</summary>
	public static T Trigger<T>(Vector3 position, Action<T> setup = null) where T : IgCellTrigger
	{
		if (!IgGrid.isInstantiated)
			new GameObject("Grid").AddComponent<IgGrid>().Init(1f);
		GameObject go = new GameObject(typeof(T).Name);
		go.SetActive(false);
		go.transform.position = position;
		go.AddComponent<StoreInformation>();
		T trigger = go.AddComponent<T>();
		if (setup != null)
			setup(trigger);
		go.SetActive(true);
		return trigger;
	}

	/// <summary>The unit steps into a cell and tells the game, as its move does.</summary>
	public static void Step(IgUnit unit, IgCoord cell)
	{
		typeof(IgUnit).GetField("<coord>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(unit, cell);
		typeof(IgUnit).GetMethod("SendUnitInCellEvent", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(unit, null);
	}

	/// <summary>A mission script recording the hooks the game runs; a switch ends the mission.</summary>
	public class TestScript : IgMissionScript
	{
		public readonly List<string> calls = new List<string>();
		public IgCameraTask startCamera;
		public int cameraFrames;
		public float cameraZoom;
		public bool maxReward = true;

		public override IEnumerator OnMissionInit()
		{
			calls.Add("init");
			yield return null;
			calls.Add("init done");
		}

		public override IEnumerator OnMissionStart()
		{
			calls.Add("start");
			int frame = Time.frameCount;
			if (startCamera != null)
				yield return Camera(startCamera);
			cameraFrames = Time.frameCount - frame;
			cameraZoom = IgCamera.i.state.zoom;
			calls.Add("camera done");
			StartCombat();
		}

		public override IEnumerator OnTurnStart(int turn, IgUnit.Side side)
		{
			calls.Add("turn " + turn + " " + side);
			return base.OnTurnStart(turn, side);
		}

		public void OnGameEvent(BrideRiaEvent.Trigger e)
		{
			calls.Add((e.enter ? "enter " : "exit ") + e.trigger.name);
		}

		public void OnGameEvent(BrideRiaEvent.Switch e)
		{
			calls.Add("switch");
			Exec(Victory());
		}

		IEnumerator Victory()
		{
			yield return StopCombat(BrideRiaState.VICTORY);
			calls.Add("stopped " + successStopCombat);
		}

		public override bool IsMaxReward()
		{
			return maxReward;
		}
	}
}
