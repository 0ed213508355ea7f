/*
 * Builds the interface screens from bare GameObjects and drives them through the toolkit's input
 * entry points or the screens' own methods, then checks the options, localization, profile and
 * Twitter manager singletons. Each test opens a GameWorld in a using block, so the engine loop and
 * the static state start empty and the data folder is deleted afterwards. The builders keep each
 * host object inactive until its serialized fields are set, so the component wakes with them
 * filled. Persistence tests call Application.Quit, run two frames, then Restart on the same data
 * folder and read the saved values back.
 */
using UnityEngine;
using Xunit;

// Options, localization, credits, hints and sharing (the interface jobs), driven through the game's screens.
public class InterfaceTests
{
	// A toolkit button with the game's input helper on it.
	static IgGUIInputHelper Button(GameObject parent)
	{
		// The UIButton sits on the same object as the helper; the tests reach it later through the
		// helper's Control when they call Tap.
		var go = new GameObject("button");
		go.transform.parent = parent.transform;
		go.AddComponent<UIButton>();
		return go.AddComponent<IgGUIInputHelper>();
	}

	// A press and a tap on a control, through the toolkit's input entry.
	static void Tap(AutoSpriteControlBase control)
	{
		// Both targetObj and pressObject name the control, and the same struct is sent twice with
		// only evt changed, so the tap reaches the control that got the press.
		var ptr = new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.PRESS, targetObj = control, pressObject = control };
		control.OnInput(ref ptr);
		ptr.evt = POINTER_INFO.INPUT_EVENT.TAP;
		control.OnInput(ref ptr);
	}

	// An options slider built as the editor would: its slider and knob prefabs set before it wakes.
	static IgOptionsSlider Slider(GameObject parent, IgOptionsSlider.OPTIONTYPE type)
	{
		// The slider and knob objects are inactive before Engine.Prefab turns them into prefabs,
		// so neither wakes in the scene; the host stays inactive until sliderType and both prefabs
		// are set, and SetActive(true) wakes it with them. The width of 100 is what Drag scales
		// by.
		var bar = new GameObject("slider");
		bar.SetActive(false);
		bar.AddComponent<UISlider>().width = 100f;
		var knob = new GameObject("knob");
		knob.SetActive(false);
		knob.AddComponent<SimpleSprite>();
		knob.AddComponent<SpriteText>();
		var go = new GameObject(type.ToString());
		go.SetActive(false);
		go.transform.parent = parent.transform;
		IgOptionsSlider slider = go.AddComponent<IgOptionsSlider>();
		slider.sliderType = type;
		slider.slider_prefab = Engine.Prefab(bar);
		slider.slider_knob_prefab = Engine.Prefab(knob);
		go.SetActive(true);
		return slider;
	}

	// Drags the slider's knob to a value between 0 and 1, then lets it go on the slider.
	static void Drag(IgOptionsSlider option, float value, bool release)
	{
		UISlider slider = option.GetComponentInChildren<UISlider>();
		// The knob is moved by the distance from the current value, in slider units: from Value
		// 0.5 to 0.3 the delta is (0.3 - 0.5) * 100 = -20.
		var ptr = new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.DRAG, inputDelta = new Vector3((value - slider.Value) * slider.width, 0f, 0f) };
		slider.GetKnob().OnInput(ref ptr);
		ptr.evt = POINTER_INFO.INPUT_EVENT.RELEASE;
		// The drag goes to the knob and the release goes to the slider itself, and only when
		// asked, so a test can check what changes before the knob is let go.
		if (release)
			slider.OnInput(ref ptr);
	}

	// The GUI managers that the screens work with.
	static void GuiManagers()
	{
		// Each manager gets its own object; OptionsMenu, ShareDialog and the credits test all need
		// them.
		new GameObject("gui").AddComponent<IgGUIManager>();
		new GameObject("icons").AddComponent<IgIconsManager>();
	}

	// The options screen with its close button and its main page.
	static IgOptionsMenu OptionsMenu()
	{
		GuiManagers();
		// The menu object stays inactive until panel, closeButton and pages are set; its one page
		// has the MAIN state and a panel on a child object.
		var go = new GameObject("options");
		go.SetActive(false);
		IgOptionsMenu menu = go.AddComponent<IgOptionsMenu>();
		menu.panel = go.AddComponent<UIPanel>();
		menu.closeButton = Button(go);
		var page = new GameObject("main");
		page.transform.parent = go.transform;
		menu.pages = new[] { new IgOptionsMenu.Page { state = IgOptionsMenu.OptionState.MAIN, panel = page.AddComponent<UIPanel>() } };
		go.SetActive(true);
		return menu;
	}

	// A row style of the credits: a 40-high row with a localized text on it, kept out of the scene as the editor's prefabs are.
	static UIListItemContainer CreditsStyle(string name)
	{
		// The back sprite's 200 by 40 gives the row its size: two rows are 80 high against the
		// 60-high viewable area the credits test sets, so the list has to scroll to show the last
		// row.
		var go = new GameObject(name);
		go.SetActive(false);
		UIListItemContainer row = go.AddComponent<UIListItemContainer>();
		SimpleSprite back = go.AddComponent<SimpleSprite>();
		back.width = 200f;
		back.height = 40f;
		var label = new GameObject("text");
		label.transform.parent = go.transform;
		label.AddComponent<SpriteText>();
		label.AddComponent<IgLocalized>();
		Engine.Prefab(go);
		return row;
	}

	// The guide's speech dialog: a balloon with its text, and the shade behind it that takes the taps.
	static IgGUIDialog GuideDialog()
	{
		// The balloon carries the panel, the speech balloon and its text; the back object holds
		// only a ControlBase.
		var go = new GameObject("dialog");
		go.SetActive(false);
		IgGUIDialog dialog = go.AddComponent<IgGUIDialog>();
		var balloon = new GameObject("balloon");
		balloon.transform.parent = go.transform;
		balloon.AddComponent<UIPanel>();
		dialog.balloon = balloon.AddComponent<IgSpeechBalloon>();
		dialog.balloon.spriteText = balloon.AddComponent<SpriteText>();
		dialog.back = new GameObject("back");
		dialog.back.transform.parent = go.transform;
		dialog.back.AddComponent<ControlBase>();
		go.SetActive(true);
		return dialog;
	}

	// The database records a new profile reads: the five starting units and the items they are given.
	static IgDatabase Db()
	{
		// Every id in firstProfileUnits gets a Stat with an empty resources object and three empty
		// skills, and both item ids get a ShopItem with no packs. The shopItemsIndex dictionary
		// already exists because GameWorld.Database fills every field whose type has a
		// parameterless constructor.
		IgDatabase db = GameWorld.Database();
		var stats = new System.Collections.Generic.List<IgDatabase.Stat>();
		foreach (string id in GameWorld.firstProfileUnits)
			stats.Add(new IgDatabase.Stat { id = id, resources = new IgDatabase.Stat.Resources(), primary_skill = new IgDatabase.Skill(),
				secondary_skill_a = new IgDatabase.Skill(), secondary_skill_b = new IgDatabase.Skill() });
		GameWorld.Set(db, "stats", stats.ToArray());
		var items = (System.Collections.Generic.Dictionary<string, IgDatabase.ShopItem>)GameWorld.Get(db, "shopItemsIndex");
		foreach (string id in new[] { "i_medikit_1", "i_smallmine" })
			items[id] = new IgDatabase.ShopItem { id = id, packs = new System.Collections.Generic.List<IgDatabase.ShopItemPack>() };
		return db;
	}

	// A network's sign-in button on the share dialog.
	static IgShareDialog.LoginButton LoginButton(GameObject parent)
	{
		var avatar = new GameObject("avatar");
		// The avatar's renderer gets a material made with a null shader, and the dialog's
		// pictureMaterial is made the same way.
		avatar.AddComponent<MeshRenderer>().material = new Material((Shader)null);
		return new IgShareDialog.LoginButton { button = Button(parent), avatar = avatar.AddComponent<SimpleSprite>(),
			sign = new GameObject("sign").AddComponent<PackedSprite>() };
	}

	// The share dialog, with a Twitter sign-in kept in the profile (posting on) and sharing rewards in the database.
	static IgShareDialog ShareDialog()
	{
		IgDatabase db = Db();
		// The 500 sharing coins are what a victory share adds to money in the first sharing test.
		// The mark at progress 2 with 3 gems is what the second sharing test reaches.
		GameWorld.Set(db, "generalVariables", new IgDatabase.GeneralVariables { sharing_coins = 500 });
		db.sharingMarks.Add(new IgDatabase.AwardMark { progress = 2, gems = 3 });
		// The Twitter sign-in is written into the profile with its last argument true, and the
		// frames below wait until the manager has read it and reports logged in. Frames returns
		// false after 10 frames, and that result is not checked.
		IgPlayerProfile.i.SetTwitterPref("1", "tester", "token", "secret", true);
		GuiManagers();
		var go = new GameObject("share");
		go.SetActive(false);
		IgShareDialog dialog = go.AddComponent<IgShareDialog>();
		dialog.panels = new UIPanel[0];
		dialog.picture = go.AddComponent<SimpleSprite>();
		dialog.editor = go.AddComponent<UITextField>();
		dialog.text = go.AddComponent<SpriteText>();
		dialog.shareButton = Button(go);
		dialog.backButton = Button(go);
		dialog.loginPanel = new GameObject("login").AddComponent<UIPanel>();
		dialog.pictureMaterial = new Material((Shader)null);
		dialog.buttonFacebook = LoginButton(go);
		dialog.buttonTwitter = LoginButton(go);
		go.SetActive(true);
		GameWorld.Frames(() => !IgTwitterManager.i.isWaiting && IgTwitterManager.i.loggedIn, 10);
		return dialog;
	}

	// What the Twitter manager keeps to post again later.
	static System.Collections.IList Unposted()
	{
		// The manager's messagesToPost field holds an object that has its own messagesToPost
		// field; the inner one is the list returned here.
		return (System.Collections.IList)GameWorld.Get(GameWorld.Get(IgTwitterManager.i, "messagesToPost"), "messagesToPost");
	}

	// The test language (Data/Localization/TESTLANG/strings.json of the test data) joins the shipped list.
	static IgLocalization WithTestLanguage()
	{
		IgLocalization loc = IgLocalization.i;
		// The test language is added to the list at run time; tests switch to it as both
		// "TESTLANG" and "testlang", and both switches work.
		loc.availableLanguages.Add(new IgLocalization.LangDesc { id = "TESTLANG", name = "Test" });
		return loc;
	}

	/// <summary>
	/// The label exists before any language is loaded, so after one frame it shows its tag as
	/// given. The switch must update that text already on screen and store the upper-case id in the
	/// options.
	/// </summary>
	[Fact]
	public void SwitchingTheLanguageRelocalizesTheTextOnScreen()
	{
		using (var world = new GameWorld())
		{
			var label = new GameObject("label");
			SpriteText text = label.AddComponent<SpriteText>();
			label.AddComponent<IgLocalized>().tag = "greeting";
			IgLocalization loc = WithTestLanguage();
			Engine.Frame();
			Assert.Equal("greeting", text.Text);

			Assert.True(loc.SwitchLanguage("testlang"));

			Assert.Equal("Hola", text.Text);
			Assert.Equal("TESTLANG", BrideRiaOptions.i.language);
		}
	}

	/// <summary>
	/// " greeting " finds the GREETING string after trimming and upper-casing. COUNT has 3
	/// variants: index 4 gives "Dos" and -1 does not. An unknown tag comes back unchanged, and
	/// IsString reports it missing.
	/// </summary>
	[Fact]
	public void LookupsTrimAndUpperCaseTagsPickVariantsAndGiveUnknownTagsBack()
	{
		using (var world = new GameWorld())
		{
			IgLocalization loc = WithTestLanguage();
			loc.SwitchLanguage("TESTLANG");

			Assert.Equal("Hola", loc.GetString(new IgLocalizationTag(" greeting ")));
			var count = new IgLocalizationTag("COUNT");
			Assert.Equal(3, loc.NumberVariants(count));
			Assert.Equal("Dos", loc.GetString(count, 4));
			Assert.NotEqual("Dos", loc.GetString(count, -1));
			Assert.Equal("Missing_Tag", loc.GetString(new IgLocalizationTag("Missing_Tag")));
			Assert.False(loc.IsString(new IgLocalizationTag("Missing_Tag")));
		}
	}

	/// <summary>
	/// A failed switch returns false, and both the current language and its strings stay as they
	/// were.
	/// </summary>
	[Fact]
	public void AnUnknownLanguageLeavesTheCurrentOne()
	{
		using (var world = new GameWorld())
		{
			IgLocalization loc = WithTestLanguage();
			loc.SwitchLanguage("TESTLANG");

			Assert.False(loc.SwitchLanguage("klingon"));

			Assert.Equal("TESTLANG", loc.currentLanguage);
			Assert.Equal("Hola", loc.GetString(new IgLocalizationTag("GREETING")));
		}
	}
	/// <summary>
	/// The menu is opened through the main menu's options button, so closing it must return the
	/// main menu to MAIN. Dragging music to 0.3 is read back after the restart as a musicVolume of
	/// 3.
	/// </summary>
	[Fact]
	public void ASliderAndTheLanguageButtonChangeTheOptionsWhichAreSavedAndReadBack()
	{
		using (var world = new GameWorld())
		{
			IgLocalization loc = WithTestLanguage();
			IgOptionsMenu menu = OptionsMenu();
			GameObject page = menu.pages[0].panel.gameObject;
			IgOptionsSlider music = Slider(page, IgOptionsSlider.OPTIONTYPE.MUSIC);
			IgGUIInputHelper language = Button(page);
			language.gameObject.AddComponent<IgOptionsLanguageButton>();
			// Opened from the main menu's options button, as the program opens it.
			MenuTests.Missions();
			IgDemoMainMenu_Logic main = MenuKit.MainMenu();
			MenuKit.Press(main.options);
			Assert.True(menu.IsShow);

			Drag(music, 0.3f, true);
			Tap(language.Control);
			Tap(menu.closeButton.Control);
			Assert.Equal("TESTLANG", loc.currentLanguage);
			Assert.Equal("testlang", language.State);
			Assert.False(menu.IsShow);
			// currentState is private, so it is read by reflection and compared by its name.
			Assert.Equal("MAIN", GameWorld.Get(main, "currentState").ToString());	// the main menu is back
			Application.Quit();
			// Two frames after Quit give the game its chance to save before Restart resets the
			// statics on the same data folder.
			Engine.RunUntil(() => false, 2);
			world.Restart();

			Assert.Equal(3, BrideRiaOptions.i.musicVolume);
			Assert.Equal("TESTLANG", BrideRiaOptions.i.language);
		}
	}

	/// <summary>
	/// During a drag, effects at 0.5 already set sfxVolume to 5, but speed dragged to 1 leaves
	/// animationSpeed at 2. The same drag with a release turns it into 3.
	/// </summary>
	[Fact]
	public void OnlyVolumesChangeWhileDraggingOtherOptionsOnRelease()
	{
		using (var world = new GameWorld())
		{
			IgOptionsMenu menu = OptionsMenu();
			IgOptionsSlider effects = Slider(menu.gameObject, IgOptionsSlider.OPTIONTYPE.EFFECTS);
			IgOptionsSlider speed = Slider(menu.gameObject, IgOptionsSlider.OPTIONTYPE.SPEED);

			Drag(effects, 0.5f, false);
			Drag(speed, 1f, false);
			Assert.Equal(5, BrideRiaOptions.i.sfxVolume);
			Assert.Equal(2, BrideRiaOptions.i.animationSpeed);

			Drag(speed, 1f, true);
			Assert.Equal(3, BrideRiaOptions.i.animationSpeed);
		}
	}

	/// <summary>
	/// Info dragged to 0 clears all four overlay flags and moves the APHP slider's knob to 0. APHP
	/// dragged to 1 turns showSpentAp back on and sets showInfographics to 1.
	/// </summary>
	[Fact]
	public void TheInfoSliderSwitchesEveryOverlayAndTheOverlayTogglesFollow()
	{
		using (var world = new GameWorld())
		{
			IgOptionsMenu menu = OptionsMenu();
			IgOptionsSlider info = Slider(menu.gameObject, IgOptionsSlider.OPTIONTYPE.INFO);
			IgOptionsSlider aphp = Slider(menu.gameObject, IgOptionsSlider.OPTIONTYPE.APHP);

			Drag(info, 0f, true);

			BrideRiaOptions opts = BrideRiaOptions.i;
			Assert.False(opts.showSpentAp || opts.showAllyWalkRadius || opts.showEnemyAttackRange || opts.showEnemyVisibilityRadius);
			Assert.Equal(0f, aphp.GetComponentInChildren<UISlider>().Value);

			Drag(aphp, 1f, true);
			Assert.True(opts.showSpentAp);
			Assert.Equal(1, opts.showInfographics);
		}
	}

	/// <summary>
	/// TESTLANG was added last to the list, so one tap from it wraps to ENGLISH and reloads its
	/// strings. The frame before the tap lets the new button wake and start.
	/// </summary>
	[Fact]
	public void TheLanguageButtonWrapsFromTheLastLanguageToTheFirst()
	{
		using (var world = new GameWorld())
		{
			IgLocalization loc = WithTestLanguage();
			loc.SwitchLanguage("TESTLANG");
			IgOptionsMenu menu = OptionsMenu();
			IgGUIInputHelper language = Button(menu.gameObject);
			language.gameObject.AddComponent<IgOptionsLanguageButton>();
			Engine.Frame();

			Tap(language.Control);

			Assert.Equal("ENGLISH", loc.currentLanguage);
			Assert.Equal("Yes", loc.GetString(IgLocTag.GUI_DIALOG_YES));
		}
	}
	/// <summary>
	/// The credits are built from their data when ShowCredits is called. The list is given up to
	/// 600 frames to reach a ScrollPosition of 1, and the CURIOUS achievement must then have 1
	/// point. The back button must call HideCreditsCallBack within 300 frames.
	/// </summary>
	[Fact]
	public void TheCreditsRowsAreBuiltFromTheirDataAndScrollToTheLastRow()
	{
		using (var world = new GameWorld())
		{
			Db();	// the profile that the credits' achievement updates
			GuiManagers();
			typeof(IgAchievements.IgEventAchievement).GetField("flag", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, false);
			var go = new GameObject("credits");
			go.SetActive(false);
			IgCredits credits = go.AddComponent<IgCredits>();
			credits.list = new GameObject("list").AddComponent<UIScrollList>();
			credits.list.viewableArea = new Vector2(200f, 60f);
			credits.backPanel = go.AddComponent<UIPanel>();
			credits.otherPanels = new UIPanel[0];
			credits.allStyles = new[] { CreditsStyle("Title"), CreditsStyle("Name") };
			credits.backBnt = Button(go);
			bool closed = false;
			credits.HideCreditsCallBack = () => closed = true;
			go.SetActive(true);
			Engine.Frame();

			credits.ShowCredits();

			// The shipped rows (Data/Credits.json): a title and one line.
			Assert.Equal(2, credits.list.Count);
			SpriteText title = credits.list.GetItem(0).gameObject.GetComponentsInChildren<SpriteText>(true)[0];
			SpriteText line = credits.list.GetItem(1).gameObject.GetComponentsInChildren<SpriteText>(true)[0];
			Assert.Equal("Credits", title.Text);
			Assert.Equal(new Color(1f, 1f, 1f, 1f), title.color);
			Assert.Equal(30f, title.characterSize);
			Assert.Equal(SpriteText.Anchor_Pos.Middle_Center, line.anchor);
			Assert.Equal("Thank you for playing", line.Text);
			Assert.True(GameWorld.Frames(() => credits.list.ScrollPosition == 1f, 600));
			Assert.Equal(1, new IgAchievements.CURIOUS().Points());

			Tap(credits.backBnt.Control);
			Assert.True(GameWorld.Frames(() => closed, 300));
		}
	}
	/// <summary>
	/// The first call shows the hint and marks it in the profile. Once the dialog is unlocked again
	/// after Next, a second call leaves the cleared balloon empty. After Save, Quit and Restart, Db
	/// is set up again and the hint is still marked.
	/// </summary>
	[Fact]
	public void AHintIsShownOnceAndTheProfileRemembersIt()
	{
		using (var world = new GameWorld())
		{
			WithTestLanguage().SwitchLanguage("TESTLANG");
			Db();
			IgGUIDialog dialog = GuideDialog();
			Engine.Frame();

			IgGuideDialog.ShowCharIconAbout();

			Assert.True(GameWorld.Frames(() => dialog.balloon.text == "Tap a face", 10));
			Assert.True(IgPlayerProfile.i.GetHint(IgPlayerProfile.TutorialHint.TEAM_ICON_TAP));
			dialog.Next();
			Assert.True(GameWorld.Frames(() => dialog.BlockLock == 0, 300));
			dialog.balloon.text = "";
			IgGuideDialog.ShowCharIconAbout();
			GameWorld.Frames(() => false, 10);
			Assert.Equal("", dialog.balloon.text);

			IgPlayerProfile.i.Save();
			Application.Quit();
			Engine.RunUntil(() => false, 2);
			world.Restart();
			Db();
			Assert.True(IgPlayerProfile.i.GetHint(IgPlayerProfile.TutorialHint.TEAM_ICON_TAP));
		}
	}
	/// <summary>
	/// With networkReachable false from GameWorld, the post cannot go out. The share still pays the
	/// 500 coins and closes the dialog, and it queues one message whose text is GREETING localized
	/// to "Hola".
	/// </summary>
	[Fact]
	public void SharingAVictoryPaysCoinsAndAPostThatFailsIsKeptForARetry()
	{
		using (var world = new GameWorld())
		{
			WithTestLanguage().SwitchLanguage("TESTLANG");
			IgShareDialog dialog = ShareDialog();
			int money = IgPlayerProfile.i.money;
			dialog.ShowSimple(new IgLocalizationTag("GREETING"), null, IgShareDialog.ShowReason.MISSION_VICTORY);

			Tap(dialog.shareButton.Control);
			GameWorld.Frames(() => false, 10);

			Assert.Equal(money + 500, IgPlayerProfile.i.money);
			Assert.False(dialog.IsShow);
			Assert.Single(Unposted());
			Assert.Equal("Hola", ((IgSocialMessagesQueue.UnpostedMessage)Unposted()[0]).mainText);
			// A 10-second frame step runs 200 seconds of game time in 20 frames, and the message
			// must still be queued. The finally block restores the step even if a frame throws.
			Engine.frameStep = 10f;
			try
			{
				GameWorld.Frames(() => false, 20);
			}
			finally
			{
				Engine.frameStep = 1f / 60f;
			}
			Assert.Single(Unposted());
		}
	}

	[Fact]
	public void TheShareThatReachesAMarkPaysItsGemsAndAVictoryPaysOncePerDialog()
	{
		using (var world = new GameWorld())
		{
			IgShareDialog dialog = ShareDialog();
			IgPlayerProfile profile = IgPlayerProfile.i;
			// One point before the share plus the share itself reaches the mark at progress 2,
			// which pays its 3 gems. The dialog is shown twice, and each showing pays its victory.
			profile.AddSharingPoints(1);
			int money = profile.money, gems = profile.gems;

			dialog.ShowSimple(new IgLocalizationTag("GREETING"), null, IgShareDialog.ShowReason.MISSION_VICTORY);
			Tap(dialog.shareButton.Control);
			GameWorld.Frames(() => !dialog.IsShow, 10);
			dialog.ShowSimple(new IgLocalizationTag("GREETING"), null, IgShareDialog.ShowReason.MISSION_VICTORY);
			Tap(dialog.shareButton.Control);

			Assert.Equal(gems + 3, profile.gems);
			Assert.Equal(money + 3 * 7500, profile.money);
		}
	}
}
