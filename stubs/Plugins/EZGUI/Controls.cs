// Part of the replacement for the sprite GUI toolkit (EZ GUI): the controls. A control holds its
// state and, on input through OnInput, raises what the game registers on it.
using System;
using System.Reflection;
using UnityEngine;

// The parts every control shares: delegates, the method to invoke by name, drag and drop.
public static class EZControl
{
	// Calls the method by name on the script, as the toolkit does on the control's whenToInvoke event.
	public static void InvokeMethod(MonoBehaviour script, string method, float delay)
	{
		if (script == null || string.IsNullOrEmpty(method))
			return;
		if (delay > 0f)
		{
			script.Invoke(method, delay);
			return;
		}
		MethodInfo m = script.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
		if (m != null)
			m.Invoke(script, null);
	}

	// The nearest container among the parents of the object.
	public static IUIContainer FindContainer(Transform t)
	{
		for (Transform p = t.parent; p != null; p = p.parent)
		{
			foreach (MonoBehaviour mb in p.GetComponents<MonoBehaviour>())
			{
				IUIContainer c = mb as IUIContainer;
				if (c != null)
					return c;
			}
		}
		return null;
	}

	// A drag moves the control with the pointer and reports its start and moves, then its drop and
	// finish on release; true when the drag has just ended.
	public static bool Drag(Transform t, ref bool dragging, ref Vector3 startPos, ref bool dropHandled, POINTER_INFO ptr, Action<EZDragDropEvent, POINTER_INFO> raise)
	{
		if (ptr.evt == POINTER_INFO.INPUT_EVENT.DRAG)
		{
			if (!dragging)
			{
				dragging = true;
				dropHandled = false;
				startPos = t.localPosition;
				raise(EZDragDropEvent.START_DRAG, ptr);
			}
			t.localPosition += new Vector3(ptr.inputDelta.x, ptr.inputDelta.y, 0f);
			raise(EZDragDropEvent.DRAG, ptr);
		}
		else if (dragging && (ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE || ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE_OFF || ptr.evt == POINTER_INFO.INPUT_EVENT.TAP))
		{
			dragging = false;
			raise(EZDragDropEvent.DROP, ptr);
			raise(EZDragDropEvent.FINISH_DRAG, ptr);
			return true;
		}
		return false;
	}
}

public class AutoSpriteControlBase : AutoSpriteBase, IUIObject
{
	public MonoBehaviour scriptWithMethodToInvoke;
	public string methodToInvoke = "";
	public POINTER_INFO.INPUT_EVENT whenToInvoke = POINTER_INFO.INPUT_EVENT.TAP;
	public float delay;
	public float dragOffset;
	public bool isDraggable;

	[SerializeField]
	protected bool m_controlIsEnabled = true;
	protected EZInputDelegate inputDelegate;
	protected EZValueChangedDelegate changeDelegate;
	protected IUIContainer container;
	protected bool dropHandled;
	protected bool dragging;
	protected bool useDefaultCancelDragAnim = true;
	protected Vector3 dragStartPos;
	// The control keeps its pointer when the UI manager locks input.
	protected bool notDetargetOnLockInput;

	public virtual bool controlIsEnabled
	{
		get { return m_controlIsEnabled; }
		set { m_controlIsEnabled = value; }
	}

	public IUIContainer Container
	{
		get
		{
			if (container == null)
				container = EZControl.FindContainer(transform);
			return container;
		}
		set { container = value; }
	}

	public bool IsDraggable
	{
		get { return isDraggable; }
		set { isDraggable = value; }
	}

	public bool DropHandled
	{
		get { return dropHandled; }
		set { dropHandled = value; }
	}

	public float DragOffset
	{
		get { return dragOffset; }
		set { dragOffset = value; }
	}

	public bool UseDefaultCancelDragAnim
	{
		get { return useDefaultCancelDragAnim; }
		set { useDefaultCancelDragAnim = value; }
	}

	public bool NotDetargetOnLockInput
	{
		get { return notDetargetOnLockInput; }
	}

	public void NotDetargetOnLockInputImpl(bool value)
	{
		notDetargetOnLockInput = value;
	}

	public void AddInputDelegate(EZInputDelegate del)
	{
		inputDelegate += del;
	}

	public void SetInputDelegate(EZInputDelegate del)
	{
		inputDelegate = del;
	}

	public void AddValueChangedDelegate(EZValueChangedDelegate del)
	{
		changeDelegate += del;
	}

	public void RemoveValueChangedDelegate(EZValueChangedDelegate del)
	{
		changeDelegate -= del;
	}

	public virtual void OnInput(POINTER_INFO ptr)
	{
		OnInput(ref ptr);
	}

	public virtual void OnInput(ref POINTER_INFO ptr)
	{
		if (!m_controlIsEnabled)
			return;
		if (isDraggable)
			HandleDrag(ref ptr);
		if (inputDelegate != null)
			inputDelegate(ref ptr);
		if (ptr.evt == whenToInvoke)
			EZControl.InvokeMethod(scriptWithMethodToInvoke, methodToInvoke, delay);
	}

	// A drag of a draggable control moves it with the pointer; nothing listens to its events.
	protected void HandleDrag(ref POINTER_INFO ptr)
	{
		if (EZControl.Drag(transform, ref dragging, ref dragStartPos, ref dropHandled, ptr, delegate { }) && !dropHandled)
			CancelDrag();
	}

	// Ends a drag and puts the control back where the drag began.
	public void CancelDrag()
	{
		bool was = dragging;
		dragging = false;
		if (was || useDefaultCancelDragAnim)
			transform.localPosition = dragStartPos;
	}

	public override void Start()
	{
		base.Start();
		if (dragStartPos == Vector3.zero)
			dragStartPos = transform.localPosition;
	}
}

public class UIButton : AutoSpriteControlBase
{
	public enum CONTROL_STATE
	{
		NORMAL,
		OVER,
		ACTIVE,
		DISABLED
	}

	protected CONTROL_STATE controlState;
	public SpriteText spriteText;
	// Takes the input that reaches the button while it is DISABLED.
	public EZInputDelegate DisableInput;

	public override bool controlIsEnabled
	{
		get { return m_controlIsEnabled; }
		set
		{
			m_controlIsEnabled = value;
			SetControlState(value ? CONTROL_STATE.NORMAL : CONTROL_STATE.DISABLED);
		}
	}

	public virtual void SetControlState(CONTROL_STATE s)
	{
		controlState = s;
		SetState((int)s);
	}

	public override void Start()
	{
		base.Start();
		if (spriteText == null)
			spriteText = GetComponentInChildren<SpriteText>();
	}

	// Shows the pressed look; nothing is drawn here.
	public void PlayActiveAnimation()
	{
	}

	public override void OnInput(ref POINTER_INFO ptr)
	{
		if (controlState == CONTROL_STATE.DISABLED)
		{
			if (DisableInput != null)
				DisableInput(ref ptr);
			return;
		}
		if (!m_controlIsEnabled)
			return;
		switch (ptr.evt)
		{
		case POINTER_INFO.INPUT_EVENT.PRESS:
		case POINTER_INFO.INPUT_EVENT.DRAG:
			controlState = CONTROL_STATE.ACTIVE;
			break;
		case POINTER_INFO.INPUT_EVENT.TAP:
		case POINTER_INFO.INPUT_EVENT.RELEASE:
		case POINTER_INFO.INPUT_EVENT.RELEASE_OFF:
		case POINTER_INFO.INPUT_EVENT.MOVE_OFF:
			controlState = CONTROL_STATE.NORMAL;
			break;
		}
		base.OnInput(ref ptr);
	}
}

// A knob of a slider: dragging it moves the slider's value.
public class UIScrollKnob : UIButton
{
	public UISlider slider;

	public override void OnInput(ref POINTER_INFO ptr)
	{
		base.OnInput(ref ptr);
		if (m_controlIsEnabled && slider != null && ptr.evt == POINTER_INFO.INPUT_EVENT.DRAG)
			slider.KnobMoved(ptr.inputDelta);
	}
}

// A button that steps through its states on each tap.
public class UIStateToggleBtn : AutoSpriteControlBase
{
	protected int curStateIndex;

	public int StateNum
	{
		get { return curStateIndex; }
	}

	public string StateName
	{
		get { return (curStateIndex < states.Length && states[curStateIndex] != null) ? states[curStateIndex].name : ""; }
	}

	public override void Start()
	{
		base.Start();
		SetToggleState(curStateIndex);
	}

	public void SetToggleState(int s)
	{
		if (s < 0 || (states.Length > 0 && s >= states.Length))
			return;
		curStateIndex = s;
		SetState(s);
	}

	public void SetToggleState(string stateName)
	{
		int i = GetStateIndex(stateName);
		if (i >= 0)
			SetToggleState(i);
	}

	public void ToggleState()
	{
		if (states.Length > 0)
			SetToggleState((curStateIndex + 1) % states.Length);
		if (changeDelegate != null)
			changeDelegate(this);
	}

	// Shows the current state again; nothing is drawn here.
	public void PlayToggleAnimation()
	{
		SetState(curStateIndex);
	}

	public override void OnInput(ref POINTER_INFO ptr)
	{
		if (m_controlIsEnabled && ptr.evt == whenToInvoke)
			ToggleState();
		base.OnInput(ref ptr);
	}
}

public class UISlider : AutoSpriteControlBase
{
	// Turns the slider's sounds off while it is alive.
	public class TemporaryDisableSounds : IDisposable
	{
		readonly UISlider slider;
		readonly bool was;

		public TemporaryDisableSounds(UISlider s)
		{
			slider = s;
			was = s.enabledSounds;
			s.enabledSounds = false;
		}

		public void Dispose()
		{
			slider.enabledSounds = was;
		}
	}

	public float defaultValue;
	public float stopKnobFromEdge;
	public Vector3 knobStartPosDelta;
	public UIScrollList scrolllist;
	public bool enabledSounds = true;

	protected float m_value;
	protected UIScrollKnob knob;
	protected EZValueChangedDelegate changeByUserDelegate;

	public float Value
	{
		get { return m_value; }
		set
		{
			m_value = Mathf.Clamp01(value);
			PlaceKnob();
			if (changeDelegate != null)
				changeDelegate(this);
		}
	}

	public override void Start()
	{
		base.Start();
		if (knob == null)
		{
			var go = new GameObject(name + " - Knob");
			go.transform.parent = transform;
			go.transform.localPosition = knobStartPosDelta;
			knob = go.AddComponent<UIScrollKnob>();
			knob.slider = this;
			m_value = Mathf.Clamp01(defaultValue);
			PlaceKnob();
		}
	}

	public UIScrollKnob GetKnob()
	{
		return knob;
	}

	// The knob sits along the slider's width, inside stopKnobFromEdge of each end.
	void PlaceKnob()
	{
		if (knob == null)
			return;
		float span = width - stopKnobFromEdge * 2f;
		knob.transform.localPosition = knobStartPosDelta + new Vector3(-span * 0.5f + span * m_value, 0f, 0f);
	}

	// A drag of the knob changes the value by the share of the slider's length it moved.
	public void KnobMoved(Vector3 delta)
	{
		float span = width - stopKnobFromEdge * 2f;
		if (span <= 0f)
			return;
		float before = m_value;
		Value = m_value + delta.x / span;
		if (m_value != before)
			OnChangeByUser();
	}

	public void AddValueChangedByUserDelegate(EZValueChangedDelegate del)
	{
		changeByUserDelegate += del;
	}

	public void RemoveValueChangedByUserDelegate(EZValueChangedDelegate del)
	{
		changeByUserDelegate -= del;
	}

	// Reports a change made by the user.
	public void OnChangeByUser()
	{
		if (changeByUserDelegate != null)
			changeByUserDelegate(this);
	}

	public override bool controlIsEnabled
	{
		get { return m_controlIsEnabled; }
		set
		{
			m_controlIsEnabled = value;
			if (knob != null)
				knob.controlIsEnabled = value;
		}
	}
}

public class UIProgressBar : AutoSpriteControlBase
{
	protected float m_value;

	public float Value
	{
		get { return m_value; }
		set
		{
			m_value = Mathf.Clamp01(value);
			if (changeDelegate != null)
				changeDelegate(this);
		}
	}
}

public class UITextField : AutoSpriteControlBase
{
	public string text = "";
	public SpriteText spriteText;
	public int maxLength;
	public bool showCaretOnMobile;
	protected SpriteRoot caret;

	public string Text
	{
		get { return text; }
		set
		{
			text = value == null ? "" : value;
			if (maxLength > 0 && text.Length > maxLength)
				text = text.Substring(0, maxLength);
			if (spriteText != null)
				spriteText.Text = text;
			if (changeDelegate != null)
				changeDelegate(this);
		}
	}

	public override void Start()
	{
		base.Start();
		if (spriteText == null)
			spriteText = GetComponentInChildren<SpriteText>();
	}

	// The caret is a sprite under the field, made when it is first shown.
	public void ShowCaret()
	{
		if (caret == null)
		{
			var go = new GameObject("Caret");
			go.layer = gameObject.layer;
			go.transform.parent = transform;
			go.transform.localPosition = Vector3.zero;
			caret = go.AddComponent<SimpleSprite>();
			caret.SetColor(color);
		}
		caret.visible = true;
	}

	public void HideCaret()
	{
		if (caret != null)
			caret.visible = false;
	}

	public SpriteRoot GetCaret()
	{
		return caret;
	}
}

// What the behaviours that take input share: the enabled flag, the drag settings, the input delegate.
public class EZInputBehaviour : MonoBehaviour
{
	public float dragOffset;
	public bool isDraggable;

	[SerializeField]
	protected bool m_controlIsEnabled = true;
	protected EZInputDelegate inputDelegate;
	protected bool dropHandled;

	public bool IsDraggable
	{
		get { return isDraggable; }
		set { isDraggable = value; }
	}

	public bool DropHandled
	{
		get { return dropHandled; }
		set { dropHandled = value; }
	}

	public float DragOffset
	{
		get { return dragOffset; }
		set { dragOffset = value; }
	}

	public void AddInputDelegate(EZInputDelegate del)
	{
		inputDelegate += del;
	}

	public virtual void OnInput(POINTER_INFO ptr)
	{
		OnInput(ref ptr);
	}

	// Passes the input on to the delegate while enabled.
	public virtual void OnInput(ref POINTER_INFO ptr)
	{
		if (m_controlIsEnabled && inputDelegate != null)
			inputDelegate(ref ptr);
	}
}

// A control without a sprite of its own.
public class ControlBase : EZInputBehaviour, IUIObject
{
	public MonoBehaviour scriptWithMethodToInvoke;
	public string methodToInvoke = "";
	public POINTER_INFO.INPUT_EVENT whenToInvoke = POINTER_INFO.INPUT_EVENT.TAP;
	public float delay;

	public override void OnInput(ref POINTER_INFO ptr)
	{
		if (!m_controlIsEnabled)
			return;
		base.OnInput(ref ptr);
		if (ptr.evt == whenToInvoke)
			EZControl.InvokeMethod(scriptWithMethodToInvoke, methodToInvoke, delay);
	}
}
