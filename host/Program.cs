using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The start. It does the engine's part and nothing more: it builds the first scene's start object,
/// IgStartGame, with the fields that the editor would have set, and runs the frame loop until the game quits.
/// </summary>
public static class Program
{
	public static int Main(string[] args)
	{
		// Saved data goes to a folder of the user's; "--data DIR" puts it elsewhere.
		int at = Array.IndexOf(args, "--data");
		if (at >= 0 && at + 1 < args.Length)
			Engine.persistentDataPath = Path.GetFullPath(args[at + 1]);

		StartScene();
		int frames = Engine.Run();
		Console.WriteLine("The game quit after " + frames + " frames.");
		return 0;
	}

	/// <summary>The first scene: the start object with its fields set, awake.</summary>
	public static IgStartGame StartScene()
	{
		// The scene's icons, without atlases (the icons are art).
		new GameObject("IconsManager").AddComponent<IgIconsManager>();
		GameObject start = new GameObject("StartGame");
		start.SetActive(false);
		IgStartGame startGame = start.AddComponent<IgStartGame>();
		startGame.sound = start.AddComponent<AudioSource>();
		startGame.dialog = ContinueDialog(startGame);
		startGame.loadingUIPrefab = LoadingUIPrefab();
		startGame.loadingUISingleton = startGame.loadingUIPrefab.GetComponent<IgLoadingUI>();
		start.SetActive(true);
		return startGame;
	}

	/// <summary>The "continue the saved game?" panel: its two buttons call OnContinue and OnMainMenu.</summary>
	static UIPanel ContinueDialog(IgStartGame startGame)
	{
		GameObject dialog = Child(startGame.gameObject, "ContinueDialog");
		UIPanel panel = dialog.AddComponent<UIPanel>();
		foreach (string method in new[] { "OnContinue", "OnMainMenu" })
		{
			UIButton button = Child(dialog, method).AddComponent<UIButton>();
			button.scriptWithMethodToInvoke = startGame;
			button.methodToInvoke = method;
		}
		return panel;
	}

	/// <summary>The loading screen's prefab, with the controls that IgLoadingUI reads and its buttons' handlers.</summary>
	public static GameObject LoadingUIPrefab()
	{
		GameObject root = new GameObject("LoadingUI");
		root.SetActive(false);
		root.AddComponent<IgPrefabId>().id = "LoadingUI";
		IgLoadingUI ui = root.AddComponent<IgLoadingUI>();
		ui.progress = Child(root, "Progress").AddComponent<UIProgressBar>();
		ui.panel = Child(root, "Panel").AddComponent<UIPanel>();
		ui.back = Child(root, "Back").AddComponent<IgFullscreenPanel>();
		ui.difficulty = Child(root, "Difficulty").AddComponent<UIPanel>();
		ui.difficultyLabel = Child(root, "DifficultyLabel").AddComponent<UIPanel>();
		ui.tapToContinue = Child(root, "TapToContinue").AddComponent<UIPanel>();
		ui.errorGameData = Child(root, "ErrorGameData").AddComponent<UIPanel>();
		ui.newHintPanel = Child(root, "NewHint").AddComponent<UIPanel>();
		ui.tipsHelpText = Child(root, "TipsHelp").AddComponent<IgLocalized>();
		ui.tipsText = Child(root, "Tips").AddComponent<IgSpeechBalloon>();
		ui.skillsTipsText = Child(root, "SkillsTips").AddComponent<IgSpeechBalloon>();
		ui.tipsIcon = Child(root, "TipsIcon").AddComponent<SimpleSprite>();
		ui.skillsTipsIcons = new[] { Child(root, "SkillsTipsIcon").AddComponent<SimpleSprite>() };
		ui.sound = root.AddComponent<AudioSource>();
		ui.selfCamera = Child(root, "Camera").AddComponent<Camera>();
		string[] difficulties = { "OnCasual", "OnEasy", "OnNormal", "OnHard" };
		for (int i = 0; i < ui.diffBtns.Length; i++)
		{
			ui.diffBtns[i] = Button(ui.difficulty.gameObject, ui, difficulties[i]);
			ui.diffBullets[i] = Child(ui.diffBtns[i].gameObject, "Bullet");
			ui.completeIcons[i] = Child(ui.diffBtns[i].gameObject, "Complete").AddComponent<IgAutoSetupIcon>();
		}
		Button(ui.tapToContinue.gameObject, ui, "OnContinue");
		Button(ui.newHintPanel.gameObject, ui, "OnNewHint");
		return Engine.Prefab(root);
	}

	/// <summary>A button that calls the script's method by name.</summary>
	static UIButton Button(GameObject parent, MonoBehaviour script, string method)
	{
		UIButton button = Child(parent, method).AddComponent<UIButton>();
		button.scriptWithMethodToInvoke = script;
		button.methodToInvoke = method;
		return button;
	}

	static GameObject Child(GameObject parent, string name)
	{
		GameObject child = new GameObject(name);
		child.transform.parent = parent.transform;
		return child;
	}
}
