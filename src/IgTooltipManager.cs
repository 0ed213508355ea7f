/*
 * Shows one speech-balloon tooltip at a time, repositioned every frame from a caller-supplied
 * anchor function. Show converts the anchor to UI space and flips the balloon's anchor corner and
 * offset when it would pass the right or top screen edge. It then returns an id from a counter.
 * The tooltip hides after duration seconds, when the anchor leaves the screen or there is no main
 * camera, or on Hide by id or anchor. State moves from VISIBLE to DISMISS to HIDDEN, and the last
 * step happens when the balloon's transition ends.
 */
using System;
using System.Collections;
using UnityEngine;

public class IgTooltipManager : IgSingletonMonoBehaviour<IgTooltipManager>
{
  /// <summary>
  /// Writes a point and returns the space that point is in.
  /// </summary>
  public delegate AnchorType AnchorFn(out Vector3 pt);
  public IgSpeechBalloon balloon;
  public float duration = 5f;

  /// <summary>
  /// Taken from the balloon's screen placement and mirrored per axis when the balloon would
  /// overflow.
  /// </summary>
  private Vector2 offset;
  private float localZ;
  private AnchorFn anchor;

  public enum AnchorType
  {
    NONE,
    SCREEN,   // screen coordinates
    WORLD,    // world coordinates
    UISPACE,  // screen coordinates in arbitrary canvas size
  }

  private enum State
  {
    HIDDEN,
    VISIBLE,
    DISMISS,
  }

  /// <summary>
  /// Id of the latest tooltip, so Hide(int) ignores ids of tooltips that were replaced.
  /// </summary>
  private int tooltipCounter;
  private State state = State.HIDDEN;

  public override bool Awake()
  {
    if (!base.Awake()) return false;

    EZScreenPlacement sp = balloon.GetComponent<EZScreenPlacement>();
    if (sp)
    {
      offset = sp.screenPos;
    }

    localZ = transform.position.z;
    balloon.DismissImmediate();
    return true;
  }

  /// <summary>
  /// Returns 0 when tooltips are blocked or the anchor yields no point, but the anchor is stored
  /// either way.
  /// </summary>
  public int Show(AnchorFn anchor, IgLocString strId)
  {
    if (IgTutorialHacks.blockToolTips) return 0;

    this.anchor = anchor;

    Vector3 pt;
    if (AnchorInUISpace(out pt))
    {
      return Show(pt, strId.text);
    }

    return 0;
  }

  private int Show(Vector3 uiPt, string text)
  {
    IgCombatUI combatUI = IgSingletonMonoBehaviour<IgCombatUI>.instance;

    transform.localPosition = uiPt;

    balloon.anchor = IgSpeechBalloon.AnhcorMethod.BOTTOM_LEFT;
    balloon.text = text;

    // The balloon's corners are projected to screen pixels to test whether it passes the right or
    // top edge.
    Vector2 cLL = combatUI.transform.InverseTransformPoint(balloon.transform.position);
    Vector2 cTR = cLL + new Vector2(balloon.size.x, balloon.size.y);

    cLL = combatUI.camera.WorldToScreenPoint(cLL);
    cTR = combatUI.camera.WorldToScreenPoint(cTR);

    bool right = cTR.x > combatUI.camera.pixelWidth;
    bool top = cTR.y > combatUI.camera.pixelHeight;

    EZScreenPlacement sp = balloon.GetComponent<EZScreenPlacement>();
    if (sp)
    {
      // Example: an offset of (10, 20) with a right overflow becomes (-10, 20).
      sp.screenPos = new Vector3(right ? -offset.x : offset.x, top ? -offset.y : offset.y, sp.screenPos.z);
      sp.UpdateRealScreenPos();
      sp.PositionOnScreen();
    }

    // Update position and text here!
    if (right && top)     balloon.anchor = IgSpeechBalloon.AnhcorMethod.UPPER_RIGHT;
    else if (right)       balloon.anchor = IgSpeechBalloon.AnhcorMethod.BOTTOM_RIGHT;
    else if (top)         balloon.anchor = IgSpeechBalloon.AnhcorMethod.UPPER_LEFT;

    if (right || top) balloon.text = text;

    balloon.BringIn();

    StopAllCoroutines();

    state = State.VISIBLE;
    // Pre-increment makes the first id 1, so the 0 returned on failure does not match a shown
    // tooltip.
    int n = ++tooltipCounter;

    StopAllCoroutines();
    StartCoroutine(AutoHide());

    return n;
  }

  public void Hide()
  {
    // Cancels the pending AutoHide.
    StopAllCoroutines();

    state = State.DISMISS;

    balloon.Dismiss();
    balloon.AddTempTransitionDelegate(delegate(UIPanelBase p, EZTransition t)
    {
      state = State.HIDDEN;
    });
  }

  public void Hide(int id)
  {
    if (id == tooltipCounter)
    {
      Hide();
    }
  }

  public void Hide(AnchorFn anchor)
  {
    if (this.anchor == anchor)
    {
      Hide();
    }
  }

  private IEnumerator AutoHide()
  {
    yield return new WaitForSeconds(duration);
    Hide();
  }

  private void Update()
  {
    if (state != State.HIDDEN)
    {
      if (Camera.main != null)
      {
        Vector3 pt;

        bool onscreen = AnchorInUISpace(out pt);
        // Keeps following the anchor while DISMISS plays, but only a VISIBLE tooltip is hidden for
        // going off-screen.
        transform.localPosition = pt;

        if (!onscreen && state == State.VISIBLE)
        {
          Hide();
        }
      }
      else
      {
        Hide();
      }
    }
  }

  private bool AnchorInUISpace(out Vector3 pt)
  {
    // A null anchor leaves pt at the current position.
    pt = transform.localPosition;

    if (anchor == null) return false;

    switch (anchor(out pt))
    {
    case AnchorType.WORLD:
      pt = IgSingletonMonoBehaviour<IgCombatUI>.instance.WorldToUISpace(pt, localZ);
      break;

    case AnchorType.SCREEN:
      pt = IgSingletonMonoBehaviour<IgCombatUI>.instance.ScreenToUISpace((Vector2)pt, localZ);
      break;

    case AnchorType.UISPACE:
      break;

    case AnchorType.NONE:
      return false;

    default:
      throw new ArgumentException("anchor");
    }

    Vector2 pt2 = pt;
    // Clamps the point into the combat UI's screen rectangle and sets z to localZ.
    IgMath.TruncByRect(ref pt2, IgSingletonMonoBehaviour<IgCombatUI>.i.ScreenRect());
    pt.Set(pt2.x, pt2.y, localZ);
    return true;
  }
}
