using System;
using UnityEngine;

/// <summary>
/// The in-game menu: resume, restart, back to the missions, surrender, options, challenges.
/// The combat UI opens it and hears the way out through onBackToPlay and onExitGame.
/// </summary>
public class BrideRiaPauseMenu : IgSingletonMonoBehaviour<BrideRiaPauseMenu>
{
	public enum StateEnum
	{
		HIDE,
		MAIN,
		OPTIONS,
		CHALLENGES
	}

	// Each way out clears these: the combat UI adds its handlers each time it opens the menu.
	public event Action onBackToPlay;
	public event Action onExitGame;
	// The back button while a page of the menu is open; that page closes itself.
	public event Action<StateEnum> BackClickCallBack;

	public UIPanel panel;
	public IgGUIInputHelper resumeButton;
	public IgGUIInputHelper restartButton;
	public IgGUIInputHelper missionsButton;
	public IgGUIInputHelper surrenderButton;
	public IgGUIInputHelper optionsButton;
	public IgGUIInputHelper challengesButton;
	public IgGUIInputHelper backButton;

	StateEnum state = StateEnum.HIDE;
	bool wasStarted;

	public StateEnum CurrentState { get { return state; } }

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;
		resumeButton.Clicked += OnResume;
		restartButton.Clicked += OnRestart;
		missionsButton.Clicked += OnMissions;
		surrenderButton.Clicked += OnSurrender;
		optionsButton.Clicked += OnOptions;
		challengesButton.Clicked += OnChallenges;
		backButton.Clicked += OnBack;
		panel.DismissImmediate();
	}

	public void ShowPauseMenu()
	{
		Start();
		if (state == StateEnum.HIDE)
			IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack += OnBack;
		ShowElements();
	}

	/// <summary>
	/// Back to the main page of the menu (a page that closes calls it).
	/// </summary>
	public void ShowElements()
	{
		state = StateEnum.MAIN;
		panel.BringIn();
	}

	void HideElements(StateEnum next)
	{
		state = next;
		panel.Dismiss();
	}

	void Close()
	{
		HideElements(StateEnum.HIDE);
		IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack -= OnBack;
		onBackToPlay = null;
		onExitGame = null;
	}

	void OnBack()
	{
		if (state == StateEnum.MAIN)
			OnResume();
		else if (state == StateEnum.OPTIONS)
			IgSingletonMonoBehaviour<IgCombatUI>.i.Options.HideOptions();
		else if (state != StateEnum.HIDE && BackClickCallBack != null)
			BackClickCallBack(state);
	}

	void OnResume()
	{
		Action act = onBackToPlay;
		Close();
		if (act != null)
			act();
	}

	void OnSurrender()
	{
		Action act = onExitGame;
		Close();
		if (act != null)
			act();
	}

	// Both ask first; a "no" opens the menu again through the combat UI.
	void OnRestart()
	{
		Close();
		IgSingletonMonoBehaviour<IgCombatUI>.i.OnRestartMission();
	}

	void OnMissions()
	{
		Close();
		IgSingletonMonoBehaviour<IgCombatUI>.i.OnSelectMission();
	}

	void OnOptions()
	{
		IgOptionsMenu options = IgSingletonMonoBehaviour<IgCombatUI>.i.Options;
		HideElements(StateEnum.OPTIONS);
		options.onClose += ShowElements;
		options.ShowOptions();
	}

	void OnChallenges()
	{
		HideElements(StateEnum.CHALLENGES);
		IgSingletonMonoBehaviour<IgCombatUI>.i.ChallengeActiveList.ShowChallengeActiveList();
	}
}
