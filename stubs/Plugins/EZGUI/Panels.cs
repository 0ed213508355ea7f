// Part of the replacement for the sprite GUI toolkit (EZ GUI): panels and the panel manager.
// A panel's BringIn/Dismiss run its transition over frames and report its start and end.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UIPanelBase : EZInputBehaviour, IUIContainer
{
	// Length of the transitions a panel gets when none are set up for it.
	public const float defaultTransitionDuration = 0.25f;

	// The panel's object is deactivated when a dismissal ends.
	public bool deactivateAllOnDismiss;
	public MonoBehaviour scriptWithMethodToInvoke;
	public string methodToInvoke = "";
	public POINTER_INFO.INPUT_EVENT whenToInvoke = POINTER_INFO.INPUT_EVENT.TAP;

	protected EZTransitionList transitions;
	protected EZTransition curTransition;
	protected UIPanelManager.SHOW_MODE m_prevMode = UIPanelManager.SHOW_MODE.DismissForward;
	protected readonly List<GameObject> subjects = new List<GameObject>();
	protected bool checkActive = true;

	public event Action onBringIn;
	public event Action onBroughtIn;
	public event Action onDismiss;
	public event Action onDismissed;

	public bool OnDismissedNull
	{
		get { return onDismissed == null; }
	}

	public void AllActionsToNull()
	{
		onBringIn = null;
		onBroughtIn = null;
		onDismiss = null;
		onDismissed = null;
	}

	public EZTransitionList Transitions
	{
		get
		{
			if (transitions == null)
				transitions = new EZTransitionList(new EZTransition[] {
					DefaultTransition("Bring In Forward"),
					DefaultTransition("Bring In Back"),
					DefaultTransition("Dismiss Forward"),
					DefaultTransition("Dismiss Back") });
			return transitions;
		}
	}

	static EZTransition DefaultTransition(string name)
	{
		var t = new EZTransition(name);
		t.animationTypes = new EZAnimation.ANIM_TYPE[] { EZAnimation.ANIM_TYPE.Translate };
		t.animParams = new AnimParams[] { new AnimParams { duration = defaultTransitionDuration } };
		return t;
	}

	public EZTransition GetTransition(UIPanelManager.SHOW_MODE mode)
	{
		return Transitions.list[(int)mode];
	}

	// The mode of the last transition started.
	public UIPanelManager.SHOW_MODE prevMode
	{
		get { return m_prevMode; }
	}

	public UIPanelManager.SHOW_MODE PrevTranzitionType
	{
		get { return m_prevMode; }
	}

	public bool IsTransitioning
	{
		get { return curTransition != null && curTransition.IsRunning(); }
	}

	// When set (the default), transitions manage the panel's active state: a bring-in activates the
	// object and, with deactivateAllOnDismiss, the end of a dismissal deactivates it.
	public bool CheckActive
	{
		get { return checkActive; }
		set { checkActive = value; }
	}

	public virtual void Start()
	{
	}

	public virtual void StartTransition(UIPanelManager.SHOW_MODE mode)
	{
		if (curTransition != null)
			curTransition.StopSilently();
		m_prevMode = mode;
		bool bringIn = mode == UIPanelManager.SHOW_MODE.BringInForward || mode == UIPanelManager.SHOW_MODE.BringInBack;
		if (bringIn)
		{
			if (checkActive && !gameObject.activeSelf)
				gameObject.SetActive(true);
			if (onBringIn != null)
				onBringIn();
		}
		else if (onDismiss != null)
			onDismiss();
		curTransition = GetTransition(mode);
		curTransition.Start(gameObject, TransitionEnded);
	}

	void TransitionEnded(EZTransition t)
	{
		if (t != curTransition)
			return;
		curTransition = null;
		if (m_prevMode == UIPanelManager.SHOW_MODE.BringInForward || m_prevMode == UIPanelManager.SHOW_MODE.BringInBack)
		{
			if (onBroughtIn != null)
				onBroughtIn();
		}
		else
		{
			if (checkActive && deactivateAllOnDismiss)
				gameObject.SetActive(false);
			if (onDismissed != null)
				onDismissed();
		}
	}

	// Ends the running transition at once, reporting its end.
	public void StopSafeTransition()
	{
		if (curTransition != null)
			curTransition.End();
	}

	public virtual void BringIn()
	{
		StartTransition(UIPanelManager.SHOW_MODE.BringInForward);
	}

	public virtual void Dismiss()
	{
		StartTransition(UIPanelManager.SHOW_MODE.DismissForward);
	}

	public void BringInImmediate()
	{
		BringIn();
		StopSafeTransition();
	}

	public void DismissImmediate()
	{
		Dismiss();
		StopSafeTransition();
	}

	// Subjects are the objects whose sprites the transitions of this panel act on.
	public void AddSubject(GameObject go)
	{
		if (go != null && !subjects.Contains(go))
			subjects.Add(go);
	}

	public void RemoveSubject(GameObject go)
	{
		subjects.Remove(go);
	}

	// Adds the object and everything under it.
	public void AddSubjects(GameObject go)
	{
		if (go == null)
			return;
		foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
			AddSubject(t.gameObject);
	}

	public override void OnInput(ref POINTER_INFO ptr)
	{
		if (!m_controlIsEnabled)
			return;
		base.OnInput(ref ptr);
		if (ptr.evt == whenToInvoke)
			EZControl.InvokeMethod(scriptWithMethodToInvoke, methodToInvoke, 0f);
	}
}

public class UIPanel : UIPanelBase
{
}

// Shows one panel of its list at a time.
public class UIPanelManager : EZInputBehaviour, IUIContainer
{
	public enum SHOW_MODE
	{
		BringInForward,
		BringInBack,
		DismissForward,
		DismissBack
	}

	public List<UIPanelBase> panelsList = new List<UIPanelBase>();
	protected UIPanelBase curPanel;

	public void AddChild(GameObject go)
	{
		if (go == null)
			return;
		UIPanelBase p = go.GetComponent<UIPanelBase>();
		if (p != null && !panelsList.Contains(p))
			panelsList.Add(p);
	}

	public void AddSubject(GameObject go)
	{
		AddChild(go);
	}

	public void RemoveSubject(GameObject go)
	{
		if (go != null)
			panelsList.Remove(go.GetComponent<UIPanelBase>());
	}

	public void BringIn(UIPanelBase panel)
	{
		if (panel == null)
			return;
		if (curPanel != null && curPanel != panel)
			curPanel.StartTransition(SHOW_MODE.DismissForward);
		curPanel = panel;
		panel.StartTransition(SHOW_MODE.BringInForward);
	}

	public void Dismiss()
	{
		if (curPanel != null)
			curPanel.Dismiss();
		curPanel = null;
	}

	public void DismissImmediate()
	{
		if (curPanel != null)
			curPanel.DismissImmediate();
		curPanel = null;
	}
}
