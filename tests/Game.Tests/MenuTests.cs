using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Pack = IgDatabase.MissionPack;

/// <summary>Main menu, tutorial offer, mission choice and team.</summary>
public class MenuTests
{
	// The TUTOR pack (tutor, tutor_a) and the MEX pack (mex1 → mex2 → mex3), linked as IgDatabase.LoadJson links them.
	internal static IgDatabase Missions()
	{
		IgDatabase db = GameWorld.Database();
		Pack tutor = MakePack(Pack.Ident.TUTOR, Pack.Ident.NONE, 0, "tutor", "tutor_a");
		Pack mex = MakePack(Pack.Ident.MEX, Pack.Ident.TUTOR, 1, "mex1", "mex2", "mex3");
		tutor.entirety = 2;
		GameWorld.Set(db, "missionPacks", new[] { tutor, mex });
		GameWorld.Set(db, "missions", new[] { tutor.missions[0], tutor.missions[1], mex.missions[0], mex.missions[1], mex.missions[2] });
		// The allies a new profile equips (InitInventory), free but for the one that costs.
		string[] allies = GameWorld.firstProfileUnits.Append("CHA_Hired_1").ToArray();
		GameWorld.Set(db, "stats", Array.ConvertAll(allies, id => new IgDatabase.Stat
		{
			id = id,
			price = id == "CHA_Hired_1" ? 100 : 0,
			resources = new IgDatabase.Stat.Resources { ammunition = new string[0] }
		}));
		return db;
	}

	static Pack MakePack(Pack.Ident id, Pack.Ident condition, int entirety, params string[] idents)
	{
		Pack pack = new Pack { ident = id, condition = condition, entirety = entirety, missions = new IgDatabase.Mission[idents.Length] };
		for (int i = 0; i < idents.Length; i++)
		{
			pack.missions[i] = new IgDatabase.Mission { ident = idents[i], scene = idents[i] + "_scene", pack_progress = 1, pack = pack };
			if (i > 0)
				pack.missions[i].prev = pack.missions[i - 1];
		}
		return pack;
	}

	static IgPlayerProfile Profile { get { return IgSingletonClassic<IgPlayerProfile>.i; } }

	// ---- play button: tutorial offer, start tutorial, skip tutorial ----

	[Fact]
	public void PlayOnNewProfileOffersTutorialAndSkippingCompletesItAndPointsAtFirstMission()
	{
		using (new GameWorld())
		{
			Missions();
			IgMessageBoxDialog box = MenuKit.MessageBox();
			IgDemoMainMenu_Logic menu = MenuKit.MainMenu();
			int played = 0;
			menu.OnClickPlay += () => played++;

			MenuKit.Press(menu.playbtn);
			GameWorld.Frames(20);
			Assert.True(box.IsShow);
			Assert.Equal(0, played);

			// Skip asks a second time (with button set 4); only the second skip skips.
			MenuKit.Press(box.dialogButons[2].noBtn);
			Assert.False(Profile.IsMissionPackGeneralCompleted(Pack.Ident.TUTOR));
			MenuKit.Press(box.dialogButons[4].noBtn);

			Assert.True(Profile.IsMissionPackGeneralCompleted(Pack.Ident.TUTOR));
			Assert.True(Profile.IsMissionComplete("tutor_a"));
			Assert.Equal("mex1", IgMissionLoader.Parameters.mission.ident);
			Assert.Equal(1, played);
			IgMissionLoader.Parameters = null;
		}
	}

	[Fact]
	public void PlayAfterTutorialGoesStraightToMissions()
	{
		using (new GameWorld())
		{
			Roster();
			Profile.SetMissionPlayed("tutor");
			IgMessageBoxDialog box = MenuKit.MessageBox();
			// The main menu scene: its screens, the notifications' place and the loading screen it came up under.
			new GameObject("IgGUIManager").AddComponent<IgGUIManager>().trash = new GameObject("trash");
			UnityEngine.Object.Instantiate(Program.LoadingUIPrefab());
			IgMissions_Logic missions = MenuKit.MissionsScreen();
			IgMainMenu_Logic main = MenuKit.Screen<IgMainMenu_Logic>(m =>
			{
				m.demoLogic = MenuKit.MainMenu();
				m.missionsLogic = missions;
				m.teamLogic = MenuKit.TeamScreen();
				m.notification_place = MenuKit.Child(m.gameObject, "notifications");
				IgNotificationUI notification = MenuKit.Child(m.notification_place, "ui").AddComponent<IgNotificationUI>();
				Array panels = (Array)GameWorld.Get(notification, "panels");
				for (int i = 0; i < panels.Length; i++)
				{
					panels.SetValue(Activator.CreateInstance(panels.GetType().GetElementType(), true), i);
					MenuKit.Fill(panels.GetValue(i), notification.gameObject, 1);
				}
				m.noMainPanels = new UIPanel[0];
			});
			GameWorld.Frames(120);

			MenuKit.Press(main.demoLogic.playbtn);
			GameWorld.Frames(60);

			Assert.True((bool)GameWorld.Get(missions, "isShow"));
			Assert.False(box.IsShow);
		}
	}

	// ---- choose a mission; buy or unlock a pack ----

	[Fact]
	public void MissionsUnlockInChainOrder()
	{
		using (new GameWorld())
		{
			Missions();
			Profile.UpdatePackProgress();
			Assert.False(Profile.IsMissionAvailable("mex1"));	// MEX waits on the tutorial pack

			Profile.SkipTutorial(null);
			Profile.UpdatePackProgress();
			Assert.True(Profile.IsMissionAvailable("mex1"));
			Assert.False(Profile.IsMissionAvailable("mex2"));
			Assert.False(Profile.IsMissionAvailable("nope"));

			Profile.SetMissionCompleted("mex1", IgMissionDifficulty.EASY);
			Assert.True(Profile.IsMissionAvailable("mex2"));
			Assert.False(Profile.IsMissionAvailable("mex3"));
			// The loading screen marks the difficulties won: the one played and those below it.
			Assert.True(Profile.IsMissionDifficultyVictoried("mex1", IgMissionDifficulty.CASUAL));
			Assert.True(Profile.IsMissionDifficultyVictoried("mex1", IgMissionDifficulty.EASY));
			Assert.False(Profile.IsMissionDifficultyVictoried("mex1", IgMissionDifficulty.NORMAL));
		}
	}

	[Theory]
	[InlineData(500, true)]
	[InlineData(299, false)]
	public void LockedPackIsUnlockedWithCoinsOrRefused(int money, bool unlocked)
	{
		using (new GameWorld())
		{
			// The tutorial done, MEX is open; KNDR waits on MEX or unlocks for 300 coins.
			IgDatabase db = Missions();
			Pack kndr = MakePack(Pack.Ident.KNDR, Pack.Ident.MEX, 1, "kndr1");
			kndr.price_unlock = 300;
			GameWorld.Set(db, "missionPacks", db.GetMissionPacks().Append(kndr).ToArray());
			GameWorld.Set(db, "missions", ((IgDatabase.Mission[])GameWorld.Get(db, "missions")).Append(kndr.missions[0]).ToArray());
			Profile.SkipTutorial(null);
			Profile.AddMoneyMain(money - Profile.money);
			IgMissions_Logic screen = MenuKit.MissionsScreen(Pack.Ident.TUTOR, Pack.Ident.MEX, Pack.Ident.KNDR);

			// Tapping the locked pack's button selects it and shows its unlock price.
			MenuKit.Press(screen.packButtons[2].obj.transform);
			GameWorld.Frames(60);
			Assert.Equal("KNDR", screen.bigpackbtn.State);
			Assert.Equal("300", screen.priceUnlock.count.Text);

			MenuKit.Press(screen.buyButton);
			GameWorld.Frames(60);

			Assert.Equal(unlocked, Profile.IsMissionPackAvailable(Pack.Ident.KNDR));
			Assert.Equal(unlocked ? money - 300 : money, Profile.money);
			Assert.Equal(!unlocked, screen.noMoneyMessage.IsShow);
		}
	}

	// ---- team management and launching the mission ----

	// The missions, and a record for every character the team screen's icon list names.
	static IgDatabase Roster()
	{
		IgDatabase db = Missions();
		string[] more = Enum.GetNames(typeof(IgTeamIconList.Characters)).Where(id => db.GetStatById(id) == null).ToArray();
		GameWorld.Set(db, "stats", db.Stats().Concat(more.Select(id => new IgDatabase.Stat { id = id, resources = new IgDatabase.Stat.Resources { ammunition = new string[0] } })).ToArray());
		return db;
	}

	// The team the profile holds, as the team screen shows it (a unit not bought is left out); GO saves it and launches the mission.
	[Fact]
	public void ValidTeamIsSavedToProfile()
	{
		using (new GameWorld())
		{
			IgDatabase db = Roster();
			Profile.team = new[] { "", "CHA_Scout_1", "CHA_Hired_1" };
			IgMissionLoader.Parameters = new IgMissionParameters { mission = db.GetMissionByIdentificator("mex1"), difficulty = IgMissionDifficulty.EASY };
			// The loading screen, gone since the main menu came up.
			IgLoadingUI loading = ((GameObject)UnityEngine.Object.Instantiate(Program.LoadingUIPrefab())).GetComponent<IgLoadingUI>();
			loading.Dismiss();
			IgTeam_Logic team = MenuKit.TeamScreen();
			team.ShowTeam();
			GameWorld.Frames(60);

			team.goButton.Click();

			string[] saved = (string[])Profile.team.Clone();
			Array.Sort(saved);
			Assert.Equal(new[] { "", "", "CHA_Scout_1" }, saved);
			Assert.True(GameWorld.Frames(() => Application.loadedLevelName == "mex1_scene", 600));
			Assert.Equal(Profile.team, Array.ConvertAll(IgMissionLoader.Parameters.team, d => d == null ? "" : d.statId));
			IgMissionLoader.Parameters = null;
		}
	}

	// The player swipes the team's only unit off its place: GO refuses the empty team, saves nothing and launches nothing.
	[Fact]
	public void InvalidTeamIsRefusedAndNotSaved()
	{
		using (new GameWorld())
		{
			Roster();
			Profile.team = new[] { "", "CHA_Scout_1", "" };
			IgTeam_Logic team = MenuKit.TeamScreen();
			team.ShowTeam();
			GameWorld.Frames(60);
			UIButton place = team.slideHereElements[0].emptyBtn;
			foreach (float y in new[] { 0f, 20f })
			{
				POINTER_INFO ptr = new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.DRAG, targetObj = place, devicePos = new Vector3(0f, y, 0f) };
				place.OnInput(ref ptr);
			}
			Assert.False(team.unitModels[0].isActive);

			team.goButton.Click();

			Assert.Equal(new[] { "", "CHA_Scout_1", "" }, Profile.team);
			Assert.False(IgMissionLoader.ParametersExists);
		}
	}

	// ---- main-menu extras ----

	[Fact]
	public void MoneyPanelShowsProfileMoney()
	{
		using (new GameWorld())
		{
			Missions();
			Profile.AddMoneyMain(1200 - Profile.money);
			IgMainMenu_Logic_MoneyGemsPanel panel = MenuKit.Screen<IgMainMenu_Logic_MoneyGemsPanel>();
			panel.StandartShow();
			Assert.Equal("1200", panel.coins_panel_count.Text);

			Profile.SpentMoney(200, IgReasonForSpending.BuyMissionPack);	// spending shows at once
			Assert.Equal("1000", panel.coins_panel_count.Text);

			Profile.AddMoney(1233567);	// earning shows after the frame, in thousands above 999999
			Engine.Frame();
			Assert.Equal("1234 k", panel.coins_panel_count.Text);
		}
	}

	[Fact]
	public void DailyAdvicePaysOnceADay()
	{
		using (new GameWorld())
		{
			Missions();
			int money = Profile.money;
			IgMainMenuAdvice advice = MenuKit.Advice();
			advice.StandartShow();
			Assert.True(advice.isShow);

			// The second tap comes before the next tip shows: it pays nothing.
			IgGUIInputHelper tap = advice.ballon[0].GetComponentsInChildren<IgGUIInputHelper>(true)[0];
			MenuKit.Press(tap);
			MenuKit.Press(tap);
			Assert.Equal(money + 500, Profile.money);
			advice.StandartHide();

			// The menu shown again the same day: the advice stays away.
			Engine.Frame();
			advice = MenuKit.Advice();
			advice.StandartShow();
			Assert.False(advice.isShow);
		}
	}

	[Fact]
	public void DailyAdviceComesBackAfterAMessageBox()
	{
		using (new GameWorld())
		{
			Missions();
			int money = Profile.money;
			IgMessageBoxDialog box = MenuKit.MessageBox();
			IgDemoMainMenu_Logic menu = MenuKit.MainMenu();
			IgMainMenuAdvice advice = MenuKit.Advice();
			advice.StandartShow();

			// The exit question over the tips, answered no: the tips hide while it is open, then show again.
			MenuKit.Press(menu.exitButton);
			GameWorld.Frames(20);
			Assert.True(box.IsShow);
			MenuKit.Press(box.dialogButons[0].yesBtn);
			GameWorld.Frames(60);
			Assert.False(box.IsShow);

			MenuKit.Press(advice.ballon[0].GetComponentsInChildren<IgGUIInputHelper>(true)[0]);
			Assert.Equal(money + 500, Profile.money);
		}
	}

	// ---- start a mission scene directly (host/test entry) ----

	[Theory]
	[InlineData(null, "CHA_Assault_1,CHA_Sniper_1,CHA_Scout_1")]	// an empty profile team gives the default team
	[InlineData("CHA_Scout_1", "CHA_Scout_1,,")]
	public void MissionSceneStartedDirectlyMakesItsParameters(string unit, string team)
	{
		using (new GameWorld())
		{
			Missions();
			IgMissionLoader.Parameters = null;	// a static the game keeps across scenes
			Profile.team = new[] { unit, null, null };
			// The level IgApp loaded (its Awake stops at the licence gate before taking it), and the scene's game object.
			GameWorld.Set(IgApp.i, "lastLoadedLevel", "MEX2_Scene");
			BrideRia game = MissionObject();

			Engine.Frame();

			IgMissionParameters p = game.missionParams;
			Assert.Equal("mex2", p.mission.ident);
			Assert.Equal(IgMissionDifficulty.HARD, p.difficulty);
			Assert.Equal(team, string.Join(",", Array.ConvertAll(p.team, d => d == null ? "" : d.statId)));

			// Made once, then kept: the scene started again starts with the same parameters.
			UnityEngine.Object.DestroyImmediate(game.gameObject);
			game = MissionObject();
			Engine.Frame();
			Assert.Same(p, game.missionParams);
			IgMissionLoader.Parameters = null;
		}
	}

	// The mission scene's game object: BrideRia with its combat UI child, started by the next frame.
	static BrideRia MissionObject()
	{
		GameObject go = new GameObject("game");
		go.SetActive(false);
		go.AddComponent<StoreInformation>();
		BrideRia game = go.AddComponent<BrideRia>();
		MenuKit.Child(go, "CombatUI").AddComponent<IgCombatUI>().enabled = false;
		go.SetActive(true);
		return game;
	}
}

/// <summary>Builds the menu screens with the toolkit controls their fields hold, and presses buttons.</summary>
static class MenuKit
{
	// A tap as the toolkit hands it over: press and tap on the same control.
	public static void Press(Component control)
	{
		Engine.Frame();	// a control shown just now starts listening first
		IUIObject obj = control.GetComponent<AutoSpriteControlBase>() ?? (IUIObject)control.GetComponent<UIPanelBase>();
		UIManager.instance.DispatchInput(new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.PRESS, targetObj = obj });
		UIManager.instance.DispatchInput(new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.TAP, targetObj = obj });
		Engine.Frame();
	}

	// Gives every empty field of a screen the control or object it would hold in the scene.
	public static void Fill(object target, GameObject parent, int depth)
	{
		foreach (FieldInfo f in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
		{
			if (f.GetValue(target) != null && !(f.GetValue(target) is UnityEngine.Object o && o == null))
				continue;
			object value = Make(f.FieldType, parent, f.Name, depth);
			if (value != null)
				f.SetValue(target, value);
		}
	}

	static object Make(Type type, GameObject parent, string name, int depth)
	{
		if (type == typeof(GameObject))
			return Child(parent, name);
		if (typeof(Component).IsAssignableFrom(type) && !type.IsAbstract)
		{
			GameObject go = Child(parent, name);
			if (type == typeof(IgGUIInputHelper))
				go.AddComponent<UIButton>();
			if (typeof(IgLocalized).IsAssignableFrom(type))
				go.AddComponent<SpriteText>();
			Component c = go.GetComponent(type) ?? go.AddComponent(type);
			// The game's own parts come with the controls their fields hold.
			if (depth < 2 && type.Assembly == typeof(IgApp).Assembly)
				Fill(c, go, depth + 1);
			return c;
		}
		if (type.IsArray)
			return Array.CreateInstance(type.GetElementType(), 0);
		if (depth < 2 && type.IsClass && type != typeof(string) && type.IsDefined(typeof(SerializableAttribute), false) && type.GetConstructor(Type.EmptyTypes) != null && !typeof(Delegate).IsAssignableFrom(type))
		{
			object o = Activator.CreateInstance(type);
			Fill(o, parent, depth + 1);
			return o;
		}
		return null;
	}

	public static GameObject Child(GameObject parent, string name)
	{
		GameObject go = new GameObject(name);
		go.transform.parent = parent.transform;
		go.AddComponent<MeshRenderer>();
		return go;
	}

	public static IgMessageBoxDialog MessageBox()
	{
		return Screen<IgMessageBoxDialog>(box =>
		{
			box.dialogButons = new IgMessageBoxDialog.DialogButtons[5];
			for (int i = 0; i < 5; i++)
			{
				box.dialogButons[i] = new IgMessageBoxDialog.DialogButtons();
				Fill(box.dialogButons[i], box.gameObject, 1);
			}
		});
	}

	public static IgDemoMainMenu_Logic MainMenu()
	{
		IgDemoMainMenu_Logic menu = Screen<IgDemoMainMenu_Logic>(m =>
		{
			m.unitPlaces = new[] { new IgDemoMainMenu_Logic.UnitsPlace { units = new IgUnit[0] } };
			m.placePanels = new[] { new IgDemoMainMenu_Logic.PlacePanels { panels = new UIPanel[0], animations = new Animation[0] } };
		});
		menu.Show();
		return menu;
	}

	public static IgMissions_Logic MissionsScreen(params Pack.Ident[] packs)
	{
		Screen<IgBackground>();
		// The mission list item: a button, its name, its icon and its hide effect.
		GameObject item = new GameObject("mission");
		item.SetActive(false);
		item.AddComponent<UIListItemContainer>();
		Child(item, "btn").AddComponent<UIButton>().gameObject.AddComponent<IgGUIInputHelper>();
		Child(item, "_name").AddComponent<SpriteText>();
		Child(item, "mod").AddComponent<IgAutoSetupIcon>();
		Child(item, "hide").AddComponent<UIPanel>();
		return Screen<IgMissions_Logic>(m =>
		{
			m.packButtons = Array.ConvertAll(packs, id => PackButton(m.gameObject, id));
			m.prefabMB = Engine.Prefab(item);
			// The mission map, one picture for every state.
			m.imaps = Child(m.gameObject, "imaps").AddComponent<UIStateToggleBtn>();
			m.imaps.states = new[] { new TextureAnim { name = "mini", spriteFrames = new[] { new CSpriteFrame { uvs = new Rect(0, 0, 1, 1) } } } };
			// The description: pages of text and their dots.
			m.idesc = Child(m.gameObject, "idesc").AddComponent<IgListText>();
			GameObject page = new GameObject("page");
			page.SetActive(false);
			page.AddComponent<UIListItemContainer>();
			Child(page, "_text").AddComponent<SpriteText>();
			m.idesc.prefabContainer = Engine.Prefab(page);
			GameObject dot = new GameObject("dot");
			dot.SetActive(false);
			dot.AddComponent<UIStateToggleBtn>();
			m.idesc.prefabPunct = Engine.Prefab(dot);
			Fill(m.idesc, m.idesc.gameObject, 1);
		});
	}

	// The team screen: its three unit models and places, the unit icons made from their prefab, the unit arc;
	// and the main menu's challenges panel beside it.
	public static IgTeam_Logic TeamScreen()
	{
		// A player who has seen the screen's hints.
		foreach (IgPlayerProfile.TutorialHint hint in Enum.GetValues(typeof(IgPlayerProfile.TutorialHint)))
			IgPlayerProfile.i.SetHint(hint);
		Screen<IgIconsManager>();
		Screen<IgChallengePanel>();
		GameObject icon = new GameObject("icon");
		icon.SetActive(false);
		icon.AddComponent<UIListItemContainer>();
		foreach (string toggle in new[] { "border", "modificator" })
			Child(icon, toggle).AddComponent<UIStateToggleBtn>();
		Child(icon, "text").AddComponent<SpriteText>();
		foreach (string sprite in new[] { "back", "icon", "border_white" })
			Child(icon, sprite).AddComponent<SimpleSprite>();
		Child(icon, "drag").AddComponent<PackedSprite>();
		Child(icon, "panel").AddComponent<UIPanel>();
		return Screen<IgTeam_Logic>(t =>
		{
			t.unitModels = new IgTeam_Logic.UnitModel[3];
			t.slideHereElements = new IgSlideHereElement[3];
			for (int i = 0; i < 3; i++)
			{
				t.unitModels[i] = new IgTeam_Logic.UnitModel { unit = Child(t.gameObject, "unit" + i).AddComponent<IgUnit>() };
				t.slideHereElements[i] = Child(t.gameObject, "place" + i).AddComponent<IgSlideHereElement>();
				Fill(t.slideHereElements[i], t.slideHereElements[i].gameObject, 1);
			}
			t.iconList = Child(t.gameObject, "icons").AddComponent<IgTeamIconList>();
			t.iconList.prefabScroolComponent = Engine.Prefab(icon);
			Fill(t.iconList, t.iconList.gameObject, 1);
		});
	}

	// A pack button: the button, its three icons and its tapped backdrop.
	static IgMissions_Logic.PackButton PackButton(GameObject parent, Pack.Ident id)
	{
		GameObject obj = Child(parent, id.ToString());
		obj.AddComponent<UIButton>().gameObject.AddComponent<IgGUIInputHelper>();
		foreach (string icon in new[] { "mod_l", "mod_r", "mod_d" })
			Child(obj, icon).AddComponent<IgAutoSetupIcon>();
		Child(obj, "tap_back").AddComponent<SimpleSprite>();
		return new IgMissions_Logic.PackButton { obj = obj, id = id };
	}

	// The advice with one balloon to tap, and two tips in the dictionary.
	public static IgMainMenuAdvice Advice()
	{
		object tags = GameWorld.Get(IgSingletonClassic<IgLocalization>.i, "tags");
		for (int i = 0; i < 2; i++)
			tags.GetType().GetMethod("set_Item").Invoke(tags, new object[] { "MAIN_MENU_ADVICE_C_" + i, new IgLocalization.Variants { variants = new[] { "tip" } } });
		return Screen<IgMainMenuAdvice>(a =>
		{
			GameObject b = Child(a.gameObject, "balloon");
			b.AddComponent<UIPanel>();
			IgSpeechBalloon balloon = b.AddComponent<IgSpeechBalloon>();
			Fill(balloon, balloon.gameObject, 1);
			Child(balloon.gameObject, "tap").AddComponent<UIButton>().gameObject.AddComponent<IgGUIInputHelper>();
			a.ballon = new[] { balloon };
		});
	}

	public static T Screen<T>(Action<T> setup = null) where T : MonoBehaviour
	{
		if (!IgSingletonMonoBehaviour<IgGUIManager>.isInstantiated)
			new GameObject("IgGUIManager").AddComponent<IgGUIManager>();
		GameObject go = new GameObject(typeof(T).Name);
		go.SetActive(false);
		T screen = go.AddComponent<T>();
		if (setup != null)
			setup(screen);
		Fill(screen, go, 0);
		go.SetActive(true);
		Engine.Frame();
		return screen;
	}
}
