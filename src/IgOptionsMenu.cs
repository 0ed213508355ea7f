using System;
using UnityEngine;

/// <summary>
/// The options screen, from the main menu and from the in-game menu. Its pages (settings,
/// social networks, the PIN pages) hold the option controls; closing it saves the options.
/// </summary>
public class IgOptionsMenu : IgSingletonMonoBehaviour<IgOptionsMenu>
{
	public enum OptionState
	{
		MAIN,
		SOCIALS,
		TWITTER
	}

	[Serializable]
	public class Page
	{
		public OptionState state;
		public UIPanel panel;
		// The tab that opens the page, if it has one.
		public IgGUIInputHelper tab;
	}

	// Told once when the screen closes; the handlers are cleared then.
	public event Action onClose;

	public UIPanel panel;
	public IgGUIInputHelper closeButton;
	public Page[] pages;

	OptionState state = OptionState.MAIN;
	bool isShow;
	bool wasStarted;

	public OptionState currentState { get { return state; } }
	public bool IsShow { get { return isShow; } }

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;
		closeButton.Clicked += HideOptions;
		foreach (Page p in pages)
		{
			Page page = p;
			if (page.tab != null)
				page.tab.Clicked += () => ChangeState(page.state);
			page.panel.DismissImmediate();
		}
		if (!isShow)
			panel.DismissImmediate();
	}

	public void ShowOptions()
	{
		Start();
		if (isShow)
			return;
		isShow = true;
		panel.BringIn();
		ShowPage(OptionState.MAIN);
	}

	public void HideOptions()
	{
		if (!isShow)
			return;
		isShow = false;
		Page cur = Find(state);
		if (cur != null)
			cur.panel.Dismiss();
		panel.Dismiss();
		IgSingletonClassic<BrideRiaOptions>.instance.Save();
		Action act = onClose;
		onClose = null;
		if (act != null)
			act();
	}

	public void ChangeState(OptionState s)
	{
		if (s == state)
			return;
		Page cur = Find(state);
		if (cur != null)
			cur.panel.Dismiss();
		ShowPage(s);
	}

	void ShowPage(OptionState s)
	{
		state = s;
		foreach (Page p in pages)
		{
			if (p.tab != null)
				p.tab.Tap = p.state == s;
		}
		Page page = Find(s);
		if (page != null)
			page.panel.BringIn();
	}

	Page Find(OptionState s)
	{
		return Array.Find(pages, p => p.state == s);
	}
}
