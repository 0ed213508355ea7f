using System;
using UnityEngine;

/// <summary>
/// Attached to a toolkit button: turns its taps into Clicked and keeps its look (tap, lock,
/// named state) in one place.
/// </summary>
public class IgGUIInputHelper : MonoBehaviour
{
	public Action Clicked;

	// Marks buttons that share a name (UnitInfoNew tells the big skill buttons apart by it).
	public string tagIdButton = string.Empty;

	// A blocked button or one with enableClick off takes no click.
	public bool enableClick = true;
	public bool block;

	public IgGUIManager.CLICKS clickSound = IgGUIManager.CLICKS.CLICK1;

	// Played on a click, when set.
	public UIPanel ActiveTransitions;

	public IgGUISelection.SelectionInversion selectionInverse;
	public IgGUIInputHelper overrideSelectionControl;

	AutoSpriteControlBase control;
	Action<IgGUIInputHelper> clickedControlAction;
	bool started;
	bool backButton;
	bool tap;
	bool locked;
	string state = string.Empty;
	UIButton.CONTROL_STATE bstate = UIButton.CONTROL_STATE.NORMAL;

	public AutoSpriteControlBase Control
	{
		get
		{
			if (control == null)
				control = GetComponent<AutoSpriteControlBase>();
			return control;
		}
	}

	/// <summary>
	/// The named state of a toggle button ("tap", "untap", "active", a language...).
	/// </summary>
	public string State
	{
		get
		{
			UIStateToggleBtn toggle = Control as UIStateToggleBtn;
			return toggle != null ? toggle.StateName : state;
		}
		set
		{
			state = value;
			UIStateToggleBtn toggle = Control as UIStateToggleBtn;
			if (toggle != null)
				toggle.SetToggleState(value);
		}
	}

	public int NState
	{
		get
		{
			UIStateToggleBtn toggle = Control as UIStateToggleBtn;
			return toggle != null ? toggle.StateNum : 0;
		}
		set
		{
			UIStateToggleBtn toggle = Control as UIStateToggleBtn;
			if (toggle != null)
				toggle.SetToggleState(value);
		}
	}

	public UIButton.CONTROL_STATE BState
	{
		get { return bstate; }
		set
		{
			bstate = value;
			UIButton button = Control as UIButton;
			if (button != null)
				button.SetControlState(value);
		}
	}

	/// <summary>
	/// Pressed look of tabs and filters: the "tap"/"untap" states of a toggle button.
	/// </summary>
	public bool Tap
	{
		get { return tap; }
		set
		{
			tap = value;
			if (Control is UIStateToggleBtn)
				State = value ? "tap" : "untap";
		}
	}

	/// <summary>
	/// Locked look of a toggle button; clicks still come (callers check Lock themselves).
	/// </summary>
	public bool Lock
	{
		get { return locked; }
		set
		{
			locked = value;
			if (Control is UIStateToggleBtn)
				State = value ? "lock" : (tap ? "tap" : "untap");
		}
	}

	protected virtual void Start()
	{
		if (started)
			return;
		started = true;
		if (Control != null)
			Control.AddInputDelegate(OnInput);
	}

	void OnDestroy()
	{
		SetBackButton(false);
	}

	void OnInput(ref POINTER_INFO ptr)
	{
		if (IgSingletonMonoBehaviour<IgGUIManager>.i.IsButtonClick(IgGUIManager.sinvokes, ref ptr, Control, true))
			Click();
	}

	/// <summary>
	/// Passes input from elsewhere (a dialog over the button) on as if it hit the button.
	/// </summary>
	public void EmulateInput(ref POINTER_INFO ptr)
	{
		if (ptr.evt == POINTER_INFO.INPUT_EVENT.TAP || ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE)
			Click();
	}

	public void Click()
	{
		if (block || !enableClick)
			return;
		SoundToClick();
		if (ActiveTransitions != null)
			ActiveTransitions.BringIn();
		if (Clicked != null)
			Clicked();
		if (clickedControlAction != null)
			clickedControlAction(this);
	}

	/// <summary>
	/// Replaces every Clicked handler with act (null clears them).
	/// </summary>
	public void SetClickedAction(Action act)
	{
		Clicked = act;
	}

	public void SetClickedControlAction(Action<IgGUIInputHelper> act)
	{
		clickedControlAction = act;
	}

	/// <summary>
	/// A back button is clicked by the Back (Escape) key too.
	/// </summary>
	public void SetBackButton(bool on)
	{
		if (on == backButton)
			return;
		backButton = on;
		if (!IgSingletonMonoBehaviour<IgGUIManager>.isInstantiated)
			return;
		if (on)
			IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack += Click;
		else
			IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack -= Click;
	}

	public void SoundToClick()
	{
		if (IgSingletonMonoBehaviour<IgGUIManager>.isInstantiated)
			IgSingletonMonoBehaviour<IgGUIManager>.i.PlaySoundClick(clickSound);
	}

	/// <summary>
	/// Ends the click transition at once, so a new look shows without waiting for it.
	/// </summary>
	public void NeedStopTransitions()
	{
		if (ActiveTransitions != null && ActiveTransitions.IsTransitioning)
			ActiveTransitions.GetTransition(UIPanelManager.SHOW_MODE.BringInForward).End();
	}

	/// <summary>
	/// Leaves only the picture: the control takes no more input.
	/// </summary>
	public void ControlToSprite()
	{
		if (Control != null)
			Control.controlIsEnabled = false;
	}

	public void SetEnableEZGUI(bool enable)
	{
		IgGUIManager.SetEnableEZGUI(this, enable);
	}
}
