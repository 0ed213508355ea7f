/*
 * Adds tap-to-jump and drag sounds to a UISlider tied to a scroll list. Start lays a full-size
 * empty button over the slider; a tap on it is converted to a slider value and then handed on to
 * the knob. The component also hides the knob while the scroll list has everything in view,
 * mirrors the list's touch-scroll flag onto both controls, and routes knob input to the window
 * selection helper.
 */
using UnityEngine;

public class IgSliderClickHelper : MonoBehaviour 
{
    public enum Orientation
    {
        UP = 0,
        DOWN = 1,
        LEFT = 2,
        RIGHT = 3
    }
    
    public Orientation orientation = Orientation.LEFT;

    public IgGUIManager.CLICKS soundOnDrag = IgGUIManager.CLICKS.SLIDER1;

    public bool notScrollIfListNotTouch = true;

    public UIButton emptyButtonPrefab;

    [HideInInspector]
    public UISlider slider;

    [HideInInspector]
    public UIButton emptyButton;

    public IgGUISelection.SelectionType selectionType;

    public IgGUISelection.SelectionInversion selectionInverse;

    private bool wasSetList;

    private bool wasStarted;

    private bool visible = true;

    public bool enableVisible = true;

    private float h;
    
    private float w;

    public void Start()
    {
        if (wasStarted)
        {
            return;
        }

        if (emptyButtonPrefab == null)
        {
            return;
        }

        // If no UISlider is found, wasStarted stays false and a later call to Start tries again.
        slider = gameObject.GetComponent<UISlider>();

        if (slider == null)
        {
            return;
        }

        wasStarted = true;

        // The slider is started here, before its width, height and knob are read below.
        slider.Start();

        GameObject newObj = Radical.AddChild(gameObject, emptyButtonPrefab.transform);

        // Half of the knob's start z offset puts the button halfway in depth between the slider
        // and the knob's starting offset.
        newObj.transform.localPosition = new Vector3(0, 0, slider.knobStartPosDelta.z * 0.5f);

        emptyButton = newObj.GetComponent<UIButton>();
        emptyButton.SetSize(slider.width, slider.height);
        BoxCollider bc = emptyButton.collider as BoxCollider;
        bc.center = Vector3.zero;
        // The collider covers the slider's full width and height with a thin depth, so a tap
        // anywhere on the slider reaches ClickFunction.
        bc.size = new Vector3(slider.width, slider.height, 0.01f);
        emptyButton.SetInputDelegate(ClickFunction);

        if ((slider.Container != null))
        {
            slider.Container.AddSubject(newObj);
        }

        slider.AddValueChangedDelegate(SoundFunction);

        // wasSetList records that ChangeCount is subscribed, so OnEnable does not add
        // VisibleKnobFunction a second time.
        if (slider.scrolllist != null)
        {
            slider.scrolllist.ChangeCount += VisibleKnobFunction;
            slider.scrolllist.changeTouchScroll += ChangeTouchScroll;

            wasSetList = true;
        }

        slider.GetKnob().AddInputDelegate(WindowsSelection);

        VisibleKnobFunction();
    }

    private void WindowsSelection(ref POINTER_INFO ptr)
    {
        IgGUISelectionHelper.SetWindowsSelection(slider.GetKnob(), selectionType, selectionInverse, ref ptr);
    }

    /// <summary>
    /// Acts only when notScrollIfListNotTouch is set. The slider and the tap button are then
    /// enabled or disabled together with the list's touch scrolling.
    /// </summary>
    private void ChangeTouchScroll(bool val)
    {
        if (!notScrollIfListNotTouch)
        {
            return;
        }

        slider.controlIsEnabled = val;
        emptyButton.controlIsEnabled = val;
    }

    void ClickFunction(ref POINTER_INFO ptr)
    {
        if (ptr.evt != POINTER_INFO.INPUT_EVENT.TAP)
        {
            return;
        }

        Camera c = slider.renderCamera;

        if (c == null)
        {
            return;
        }

        // The tap's screen position is taken to world space. Its offset from the slider's center
        // is divided by the usable span, which is the width minus stopKnobFromEdge at both ends,
        // and shifted by 0.5 so the center maps to 0.5. RIGHT and UP negate the offset, and the
        // vertical cases also divide by the width. For LEFT with width 200 and stopKnobFromEdge
        // 10, a tap 45 units right of center gives 45 / 180 + 0.5 = 0.75.
        Vector3 vv = c.ScreenToWorldPoint(ptr.devicePos);
        float val = 0f;
        switch (orientation)
        {
            case Orientation.LEFT:
                val = (vv.x - slider.gameObject.transform.position.x) / (slider.width - (slider.stopKnobFromEdge * 2.0f)) + 0.5f;
                break;
            
            case Orientation.RIGHT:
                val = -(vv.x - slider.gameObject.transform.position.x) / (slider.width - (slider.stopKnobFromEdge * 2.0f)) + 0.5f;
                break;
            
            case Orientation.UP:
                val = -(vv.y - slider.gameObject.transform.position.y) / (slider.width - (slider.stopKnobFromEdge * 2.0f)) + 0.5f;
                break;
            
            case Orientation.DOWN:
                val = (vv.y - slider.gameObject.transform.position.y) / (slider.width - (slider.stopKnobFromEdge * 2.0f)) + 0.5f;
                break;
        }
        
        slider.Value = val;
        // The event is retargeted at the knob and passed to its OnInput, so the knob's own input
        // delegates, including WindowsSelection, see the tap.
        ptr.targetObj = slider.GetKnob();
        slider.GetKnob().OnInput(ptr);
    }

    void SoundFunction(IUIObject obj)
    {
        if (soundOnDrag == IgGUIManager.CLICKS.NONE)
        {
            return;
        }

        // No sound plays while the knob is hidden and visibility handling is on, or while the
        // slider's object is missing, inactive or has sounds turned off.
        if (!visible && enableVisible)
        {
            return;
        }

        if (slider != null)
        {
            if (!slider.gameObject || (!Util.IsActiveSafe(slider.gameObject) ) || (!slider.enabledSounds))
            {
                return;
            }
        }

        if (IgSingletonMonoBehaviour<IgGUIManager>.isInstantiated)
        {
            IgSingletonMonoBehaviour<IgGUIManager>.instance.PlaySoundClick(soundOnDrag, false);
        }
    }

    /// <summary>
    /// Hides the knob when the list has everything in view or enableVisible is off. It saves the
    /// knob's size to h and w, shrinks it to zero, resets its UVs and turns its renderers off. The
    /// visible flag makes each change happen once, so the saved size is never overwritten with
    /// zeros and is restored when the list stops fitting.
    /// </summary>
    void VisibleKnobFunction()
    {
		if (slider == null)
			return;
		
        if (slider.scrolllist != null)
        {
            if (slider.scrolllist.AllInView || !enableVisible)
            {
                if (visible)
                {
                    visible = false;
					h = slider.GetKnob().height;
                    w = slider.GetKnob().width;
                    slider.GetKnob().SetSize(0.0f, 0.0f);
                    ((UIButton)slider.GetKnob()).InitUVs();
                    slider.GetKnob().gameObject.SetRenderableRecursively(false);
                }
            }
            else
            {
                if (!visible)
                {
                    visible = true;
                    slider.GetKnob().SetSize(w, h);
                    slider.GetKnob().gameObject.SetRenderableRecursively(true);
                }
            }
        }
    }
    void OnEnable()
    {
        if ((slider != null) && (slider.scrolllist != null) && !wasSetList)
        {
            slider.scrolllist.ChangeCount += VisibleKnobFunction;

            wasSetList = true;
        }

        VisibleKnobFunction();
    }
}
