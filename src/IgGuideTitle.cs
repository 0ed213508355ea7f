using System;
using UnityEngine;

/// <summary>
/// The title page of the guide: it opens the info and lustre pages, and its back button
/// returns to whoever opened it through mainMenu.
/// </summary>
public class IgGuideTitle : IgSingletonMonoBehaviour<IgGuideTitle>
{
	// Called when the guide closes.
	public Action mainMenu;

	public UIPanel panel;
	public IgGUIInputHelper backButton;
	public IgGUIInputHelper heroButton;
	public IgGUIInputHelper enemyButton;
	public IgGUIInputHelper lustreButton;

	public IgGuideInfo info;
	public IgGuideLustre lustre;

	bool wasStarted;
	bool titleShown;

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;
		backButton.Clicked += Close;
		heroButton.Clicked += () => OpenPage(() => info.StandartShow(IgGuideInfo.ChangeUnit.HERO));
		enemyButton.Clicked += () => OpenPage(() => info.StandartShow(IgGuideInfo.ChangeUnit.ENEMY));
		lustreButton.Clicked += () => OpenPage(() => lustre.StandartShow(IgGuideLustre.ChangeUnit.HERO));
		panel.DismissImmediate();
	}

	public void StandartShow()
	{
		Start();
		titleShown = true;
		panel.BringIn();
	}

	void OpenPage(Action show)
	{
		panel.Dismiss();
		show();
	}

	/// <summary>
	/// A page closed: back to the title if the guide was opened there, else out of the guide.
	/// </summary>
	public void PageClosed()
	{
		if (titleShown)
			panel.BringIn();
		else
			Close();
	}

	void Close()
	{
		if (titleShown)
			panel.Dismiss();
		titleShown = false;
		Action act = mainMenu;
		mainMenu = null;
		if (act != null)
			act();
	}
}
