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

	bool wasStarted;

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;
		if (backButton != null)
			backButton.Clicked += Hide;
		if (heroButton != null)
			heroButton.Clicked += () => SetUnit(ChangeUnit.HERO);
		if (enemyButton != null)
			enemyButton.Clicked += () => SetUnit(ChangeUnit.ENEMY);
	}

	public void StandartShow(ChangeUnit u)
	{
		Start();
		SetUnit(u);
		if (panel != null)
			panel.BringIn();
	}

	void SetUnit(ChangeUnit u)
	{
		if (heroButton != null)
			heroButton.Tap = u == ChangeUnit.HERO;
		if (enemyButton != null)
			enemyButton.Tap = u == ChangeUnit.ENEMY;
	}

	void Hide()
	{
		if (panel != null)
			panel.Dismiss();
		if (IgGuideTitle.isInstantiated)
			IgGuideTitle.i.PageClosed();
	}
}
