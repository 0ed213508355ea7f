using UnityEngine;

/// <summary>
/// The challenges button of the main menu and the challenge list it opens and closes.
/// </summary>
public class IgChallengePanel : IgSingletonMonoBehaviour<IgChallengePanel>
{
	public enum StateOther
	{
		HIDE,
		SHOW
	}

	public delegate void ChangeStateDelegate(StateOther state);

	// Told the state the list is leaving when the button is clicked.
	public ChangeStateDelegate ChangeStateCallBack;

	public IgGUIInputHelper button;
	public IgChallengeList list;

	StateOther currentState = StateOther.HIDE;
	bool wasStarted;

	public StateOther CurrentState { get { return currentState; } }

	void Start()
	{
		if (wasStarted)
			return;
		wasStarted = true;
		button.Clicked += OnClick;
	}

	void OnClick()
	{
		if (ChangeStateCallBack != null)
			ChangeStateCallBack(currentState);
		if (currentState == StateOther.HIDE)
		{
			currentState = StateOther.SHOW;
			button.Tap = true;
			list.ShowChallengeList();
		}
		else
		{
			HideChallengePanel(false);
		}
	}

	/// <summary>
	/// Closes the list without telling the callback (it hears only the button's clicks). The
	/// list has one way to close, so immediate changes nothing.
	/// </summary>
	public void HideChallengePanel(bool immediate)
	{
		if (currentState == StateOther.HIDE)
			return;
		currentState = StateOther.HIDE;
		button.Tap = false;
		list.HideChellengeList();
	}

	public void HideChallengeButton()
	{
		IgGUIManager.SetEnableEZGUI(button.gameObject, false);
	}

	public void ShowChallengeButton()
	{
		IgGUIManager.SetEnableEZGUI(button.gameObject, true);
	}
}
