/*
 * A guide page with hero and enemy tabs. StandartShow runs Start itself so the handlers exist
 * before the first show. The back button dismisses the panel and, when the title page exists,
 * hands control back to it.
 */
using UnityEngine;

/// <summary>
/// A page of the guide, about the heroes or the enemies.
/// </summary>
public class IgGuideInfo : MonoBehaviour
{
	public enum ChangeUnit
	{
		HERO,
		ENEMY
	}

	public UIPanel panel;
	public IgGUIInputHelper backButton;
	public IgGUIInputHelper heroButton;
	public IgGUIInputHelper enemyButton;

	/// <summary>
	/// This guard lets StandartShow call Start early without adding the click handlers twice when
	/// Unity calls Start later.
	/// </summary>
	bool wasStarted;

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;
		backButton.Clicked += Hide;
		heroButton.Clicked += () => SetUnit(ChangeUnit.HERO);
		enemyButton.Clicked += () => SetUnit(ChangeUnit.ENEMY);
	}

	public void StandartShow(ChangeUnit u)
	{
		Start();
		SetUnit(u);
		panel.BringIn();
	}

	void SetUnit(ChangeUnit u)
	{
		// Exactly one tab shows pressed.
		heroButton.Tap = u == ChangeUnit.HERO;
		enemyButton.Tap = u == ChangeUnit.ENEMY;
	}

	void Hide()
	{
		panel.Dismiss();
		if (IgGuideTitle.isInstantiated)
			IgGuideTitle.i.PageClosed();
	}
}
