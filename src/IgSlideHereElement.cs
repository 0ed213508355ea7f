/*
 * Turns pointer events on an invisible button into click and directional drag callbacks that carry
 * this element's index. CurrentState shows or hides the button and the active visuals. Every path
 * that touches state or input first runs Start, so the button's input delegate is registered.
 * Wheel movement and pointer drags both end up in DragCallBack, and taps go to ClickCallBack.
 */
using UnityEngine;

public class IgSlideHereElement : MonoBehaviour
{
    public enum State { SHOW_ACTIVE = 0, HIDE_ACTIVE = 1, DISABLED = 2 };
    public enum Line { UP = 0, DOWN = 1, LEFT = 2, RIGHT = 3 };
    public delegate void DragDelegate(Line line, int index);
    public delegate void ClickDelegate(int index);

    private State currentState = State.DISABLED;

    /// <summary>
    /// Setting the state runs Start if needed. Start itself sets DISABLED through this property
    /// after wasStarted is already true, so the nested call does not loop. Disabling also clears
    /// any drag in progress.
    /// </summary>
    public State CurrentState
    {
        get { return currentState; }

        set
        {
            if (!wasStarted)
            {
                Start();
            }

            currentState = value;
            isdrag = isdrag && (currentState != State.DISABLED);
            Util.SetActiveRecursivelySafe(emptyBtn.gameObject, currentState != State.DISABLED);
            Util.SetActiveRecursivelySafe(activeElements, currentState == State.SHOW_ACTIVE);
            activeElements.SetRenderableRecursively(currentState == State.SHOW_ACTIVE);
        }
    }
    public GameObject activeElements;
    [HideInInspector]
    public int index;
    private bool wasStarted;
    public UIButton emptyBtn;
    public DragDelegate DragCallBack;
    public ClickDelegate ClickCallBack;
    /// <summary>
    /// Minimum movement on either axis, in device-position units, before a pointer drag produces a
    /// callback.
    /// </summary>
    public float dragDelta = 10.0f;
    private bool isdrag;
    private Vector3 olddevpos;

	private void Start()
    {
        if (wasStarted)
        {
            return;
        }

        wasStarted = true;
        emptyBtn.AddInputDelegate(InputFunction);
        emptyBtn.gameObject.name = "empt_btn_" + this.gameObject.name;
        CurrentState = State.DISABLED;
	}

    private void InputFunction(ref POINTER_INFO ptr)
    {
        if (!wasStarted)
        {
            Start();
        }

        if (currentState == State.DISABLED)
        {
            return;
        }

        // While hovering, a nonzero wheel value is reduced to its sign: positive reports RIGHT and
        // negative reports LEFT. isdrag is set so only one wheel callback fires until a tap or
        // release clears it.
        if (ptr.evt == POINTER_INFO.INPUT_EVENT.MOVE || ptr.evt == POINTER_INFO.INPUT_EVENT.NO_CHANGE)
        {
            float wheel = Input.GetAxis("Mouse ScrollWheel");
            int state = 0;

            if (Mathf.Approximately(wheel, 0f))
            {
                state = 0;
            }
            else
            {
                state = (int)Mathf.Sign(wheel);
            }

            if (state != 0 && (DragCallBack != null) && !isdrag)
            {
                isdrag = true;
                DragCallBack(state > 0 ? Line.RIGHT : Line.LEFT, index);
            }
        }

        // A tap ends any drag before the click is reported.
        if (ptr.evt == POINTER_INFO.INPUT_EVENT.TAP)
        {
            if (isdrag)
            {
                isdrag = false;
            }

            if (ClickCallBack != null)
            {
                ClickCallBack(index);
            }
        }

        // A release ends the drag and returns at once, so the drag handling below never sees it.
        if ((ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE_OFF) || (ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE))
        {
            if (isdrag)
            {
                isdrag = false;
            }
            return;
        }

        // The first drag event only records the anchor. Later events compare against it: once
        // either axis has moved at least dragDelta, the larger axis picks the direction, with
        // equal sizes counting as vertical. The anchor then moves to the current position, so a
        // long drag reports one step per dragDelta. With dragDelta 10, a delta of (12, -5) gives
        // RIGHT, (-4, -15) gives DOWN and (6, 8) gives nothing yet.
        if ((ptr.evt == POINTER_INFO.INPUT_EVENT.DRAG) && (ptr.targetObj == emptyBtn))
        {
            if (!isdrag)
            {
                isdrag = true;
                olddevpos = ptr.devicePos;
            }
            else
            {
                if (isdrag)
                {
                    Vector3 delta = ptr.devicePos - olddevpos;

					if (Mathf.Abs(delta.x) >= dragDelta || Mathf.Abs(delta.y) >= dragDelta)
					{
						if (DragCallBack != null)
	                    {
	                        if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
	                        {
	                            DragCallBack((delta.x > 0) ? Line.RIGHT : Line.LEFT, index);
	                        }
	                        else
	                        {
	                            DragCallBack((delta.y > 0) ? Line.UP : Line.DOWN, index);
	                        }
	                    }
	                    olddevpos = ptr.devicePos;
					}
                }
            }
        }
    }
}
