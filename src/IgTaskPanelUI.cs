/*
 * Slides a task-text panel between a hidden In position at the local origin and a shown Out
 * position, using eased pulls, finger drags and an automatic pull-in timer. BringIn queues a
 * localized text, and Update pulls the panel in, swaps the text once it rests In and Idle, then
 * pulls it out again. The pos and state fields are shared by every path: Pull and FinishDrag both
 * end in EasingComplete, which returns state to Idle. Only Out plus Idle lets taps fire and the
 * auto pull-in timer run. TaskComplete animates a strike line over the text and sets dismiss,
 * which deactivates the object once the panel is back In.
 */
using System;
using System.Collections;
using UnityEngine;

public class IgTaskPanelUI : MonoBehaviour, IgLocalize
{
  public enum ViewType
  {
    LEFT,
    RIGHT,
    TOP,
    BOTTOM,
  }

  /// <summary>
  /// Extra gap added beyond the text width when computing the Out coordinate.
  /// </summary>
  public float tailSpace = 15f;
  public float pullDuration = 1f;
  /// <summary>
  /// Bound on the Out coordinate: a floor for RIGHT and TOP, a ceiling for LEFT and BOTTOM. It is
  /// also the drag clamp limit.
  /// </summary>
  public float panelPullOutLimit = -830f;
  public float dragDuration = 0.5f;
  /// <summary>
  /// Half-width of the range that dragShiftAcc is clamped to, and its starting magnitude when a
  /// drag begins.
  /// </summary>
  public float dragToggleThreshold = 30f;
  public float autoPullInDelay = 1f;
  public float strikeDuration = 1.0f;
  public float strikeDelay = 0.5f;
  public float strikeAscend = 10f;

  public GameObject panel;
  public IgInvisibleControl control;
  public SpriteText text;
  [LocalizationField("TaskName")] public IgLocalized textLoc;
  public Sprite strike;
  public EZAnimation.EASING_TYPE pullOutEasing;
  public EZAnimation.EASING_TYPE pullInEasing;
  public EZAnimation.EASING_TYPE dragEasing;
  public GameObject guideArrowLocator;
  public IgAutoSetupIcon icons;
  public ViewType viewType;
  /// <summary>
  /// While it converts to true, Update does not pull the panel in on its own.
  /// </summary>
  public IgLocker autoPullInDisabled = new IgLocker();
  public bool HideAtStart = true;

  private State state;
  private Pos pos;

  /// <summary>
  /// Out position along the view axis, recomputed from the text width.
  /// </summary>
  private float panelPullOutCoord;
  private float panelDragLimit;
  /// <summary>
  /// Net drag motion clamped to plus or minus dragToggleThreshold. A negative value on release
  /// sends the panel Out.
  /// </summary>
  private float dragShiftAcc;

  private AnimatePosition easing;
  private Vector3 dragStartPos;

  private float autoPullInTimer;

  /// <summary>
  /// A non-empty value is a pending text change for Update to apply. Once applied it becomes empty,
  /// and it is null when BringInText set the text directly.
  /// </summary>
  private IgLocalizationTag? taskText;
  private bool dismiss;
  private bool performStrike;
  private bool striked;
  private bool isVisible;
  /// <summary>
  /// Set while an easing runs, so Update can finish it when the easing has no completion delegate.
  /// </summary>
  private bool startedAnimation;

  private Action onTap;

  private void Awake()
  {
    control.AddInputDelegate(OnInput);
    control.AddDragDropDelegate(OnDrag);
  }

  /// <summary>
  /// Starts the text and screen placement first, because UpdatePullOutCoord reads the text's
  /// position and bounds.
  /// </summary>
  private void Start()
  {
    text.Start();

    var placement = gameObject.GetComponent<EZScreenPlacement>();
    if (placement != null) placement.Start();

    UpdatePullOutCoord();

    isVisible = true;
    if (strike != null) strike.SetRenderableRecursively(false);

    if (HideAtStart) IgUtilsExtensions.SetActiveRecursivelySafe(this, false);
  }

  /// <summary>
  /// Only queues the tag and clears any pending dismiss. Update does the pull-in, swap and
  /// pull-out.
  /// </summary>
  public void BringIn(IgLocalizationTag strId, Action _onTap)
  {
    IgUtilsExtensions.SetActiveRecursivelySafe(this, true);
    taskText = strId;
    onTap = _onTap;
    dismiss = false;
  }

  /// <summary>
  /// Sets the text at once without moving the panel or recomputing the Out coordinate, since a null
  /// taskText is ignored by Update.
  /// </summary>
  public void BringInText(string txt, Action _onTap)
  {
    IgUtilsExtensions.SetActiveRecursivelySafe(this, true);
    taskText = null;
    text.Text = txt;
    onTap = _onTap;
    dismiss = false;
  }

  /// <summary>
  /// Clearing onTap makes taps do nothing, and dismiss pulls the panel in and hides it once the
  /// strike ends. The striked guard draws the strike only once per text, and an inactive object
  /// cannot run a coroutine, so the strike is drawn fully instead.
  /// </summary>
  public void TaskComplete()
  {
    PullOut(false);

    dismiss = true;
    onTap = null;

    if (!striked)
    {
      striked = true;
      if (Util.IsActiveSafe(gameObject)) StartCoroutine(PerformStrike());
      else PerformStrikeImmediate();
    }
  }

  public void Dismiss()
  {
    dismiss = true;
  }

  /// <summary>
  /// Hiding mid-strike draws the full strike and clears performStrike, which releases Update's text
  /// and dismiss handling.
  /// </summary>
  public void Show(bool show)
  {
    if (performStrike && !show)
    {
      StopCoroutine("PerformStrike");
      PerformStrikeImmediate();
      performStrike = false;
    }

    isVisible = show;
    Util.SetActiveRecursivelySafe(gameObject, show);
    this.SetRenderableRecursively(show);
    // SetRenderableRecursively also shows the strike child, so it is hidden again unless a strike
    // has been drawn.
    if (show && !striked && strike != null) strike.SetRenderableRecursively(false);
  }

  /// <summary>
  /// Does nothing if already Out and idle or pulling, unless updateText forces a new easing, for
  /// example toward a new text width.
  /// </summary>
  public void PullOut(bool updateText)
  {
    if (pos == Pos.Out)
    {
      if (state == State.Idle || state == State.Pull)
      {
        if (!updateText) return;
      }
    }

    control.CancelDrag();

    StartEasing((pos = Pos.Out), pullOutEasing, pullDuration, EasingComplete);
    state = State.Pull;
  }

  public bool isPulledOut { get { return pos == Pos.Out && state == State.Idle; } }
  /// <summary>
  /// Blocked entirely by the tutorial flag. Otherwise it follows the same early-out rule as
  /// PullOut, but with no override.
  /// </summary>
  private void PullIn()
  {
    if (IgTutorialHacks.blockHideTaskPanel) return;

    if (pos == Pos.In)
    {
      if (state == State.Idle || state == State.Pull)
      {
        return;
      }
    }

    control.CancelDrag();

    StartEasing((pos = Pos.In), pullInEasing, pullDuration, EasingComplete);
    state = State.Pull;
  }

  private void OnInput(ref POINTER_INFO _ptr)
  {
    POINTER_INFO.INPUT_EVENT evt = _ptr.evt;

    switch (evt)
    {
    case POINTER_INFO.INPUT_EVENT.TAP:
      // Taps act only when the panel is fully out and at rest.
      if (pos == Pos.Out && state == State.Idle)
      {
        if (onTap != null) onTap();
      }
      break;
    }
  }

  private void OnDrag(EZDragDropParams p)
  {
    if (IgTutorialHacks.blockHideTaskPanel) return;

    switch (p.evt)
    {
    case EZDragDropEvent.START_DRAG:
      if (easing != null) easing.Stop();
      easing = null;
      // Seeding with the threshold makes a drag from In travel more than the threshold outward
      // before release goes Out. For example, with a threshold of 30 on a RIGHT panel, the
      // accumulator starts at 30 and must fall below 0.
      dragShiftAcc = (pos == Pos.In) ? dragToggleThreshold : -dragToggleThreshold;
      state = State.Drag;
      break;

    case EZDragDropEvent.FINISH_DRAG:
      p.dragObj.DropHandled = true;
      if (state == State.Drag)
      {
        switch (viewType)
        {
        default:
        case ViewType.RIGHT:
          // The RIGHT Out coordinate is negative, so an x below it means the panel was dragged
          // past the Out position.
          pos = (dragShiftAcc < 0 || control.transform.localPosition.x < panelPullOutCoord) ? Pos.Out : Pos.In;
          break;

        case ViewType.LEFT:
          pos = (dragShiftAcc < 0 || control.transform.localPosition.x > panelPullOutCoord) ? Pos.Out : Pos.In;
          break;

        case ViewType.TOP:
          pos = (dragShiftAcc < 0) ? Pos.Out : Pos.In;
          break;

        case ViewType.BOTTOM:
          pos = (dragShiftAcc < 0) ? Pos.Out : Pos.In;
          break;
        }

        StartEasing(pos, dragEasing, dragDuration, EasingComplete);
        // FinishDrag keeps Update's In/Idle checks waiting until this easing completes.
        state = State.FinishDrag;
      }
      break;

    default:
      break;
    }
  }

  private void Update()
  {
    // A running easing that holds no completion delegate is completed here, so state still returns
    // to Idle.
    if (startedAnimation && easing != null && easing.CompletedDelegate == null) EasingComplete(easing);

    if (taskText != null && !taskText.Value.IsEmpty())
    {
      if (!performStrike)
      {
        // The text is swapped only while the panel is hidden at rest. Otherwise it is pulled in
        // first and this check repeats each frame. Under the tutorial flag it swaps in place, and
        // PullOut(true) re-eases to the new width.
        if ((pos == Pos.In && state == State.Idle) || IgTutorialHacks.blockHideTaskPanel)
        {
          UpdateText();
          taskText = IgLocalizationTag.empty;
          striked = false;
          if (strike != null) strike.SetRenderableRecursively(false);
          text.renderer.enabled = true;
          PullOut(IgTutorialHacks.blockHideTaskPanel);
        }
        else PullIn();
      }
    }

    if (dismiss)
    {
      if (!performStrike)
      {
        // Deactivation waits until the panel rests In. The tutorial flag forbids pulling in, so
        // the strike and text are hidden instead.
        if ((pos == Pos.In) && (state == State.Idle))
        {
          IgUtilsExtensions.SetActiveRecursivelySafe(this, false);
          dismiss = false;
        }
        else if (!IgTutorialHacks.blockHideTaskPanel) PullIn();
        else
        {
          striked = false;
          if (strike != null) strike.SetRenderableRecursively(false);
          text.renderer.enabled = false;
        }
      }
    }

    // The timer grows only while Out and Idle, and any other state resets it. With a delay of 1,
    // the panel pulls in just over one second after a pull-out finishes.
    if (state == State.Idle && pos == Pos.Out && !autoPullInDisabled)
    {
      autoPullInTimer += Time.deltaTime;
      if (autoPullInTimer > autoPullInDelay)
      {
        PullIn();
      }
    }
    else autoPullInTimer = 0f;
  }

  private void LateUpdate()
  {
    // During a drag the panel follows the control, clamped between the drag limit and 0. For a
    // RIGHT panel with a limit of -830, a control x of -900 gives -830 and an x of 20 gives 0.
    if (state == State.Drag)
    {
      float xpos = 0f;
      switch (viewType)
      {
      default:
      case ViewType.RIGHT:
        xpos = Mathf.Clamp(control.transform.localPosition.x, panelDragLimit, 0f);
        dragShiftAcc += xpos - panel.transform.localPosition.x;
        // Clamping means that after a long drag, only a threshold-sized move back in the other
        // direction is needed to flip the outcome.
        dragShiftAcc = Mathf.Clamp(dragShiftAcc, -dragToggleThreshold, dragToggleThreshold);
        panel.transform.localPosition = new Vector3(xpos, 0f, 0f);
        break;

      case ViewType.LEFT:
        xpos = Mathf.Clamp(control.transform.localPosition.x, 0f, panelDragLimit);
        dragShiftAcc -= xpos - panel.transform.localPosition.x;
        dragShiftAcc = Mathf.Clamp(dragShiftAcc, -dragToggleThreshold, dragToggleThreshold);
        panel.transform.localPosition = new Vector3(xpos, 0f, 0f);
        break;

      case ViewType.TOP:
        xpos = Mathf.Clamp(control.transform.localPosition.y, panelDragLimit, 0f);
        dragShiftAcc += xpos - panel.transform.localPosition.y;
        dragShiftAcc = Mathf.Clamp(dragShiftAcc, -dragToggleThreshold, dragToggleThreshold);
        panel.transform.localPosition = new Vector3(0f, xpos, 0f);
        break;

      case ViewType.BOTTOM:
        xpos = Mathf.Clamp(control.transform.localPosition.y, 0f, panelDragLimit);
        dragShiftAcc -= xpos - panel.transform.localPosition.y;
        dragShiftAcc = Mathf.Clamp(dragShiftAcc, -dragToggleThreshold, dragToggleThreshold);
        panel.transform.localPosition = new Vector3(0f, xpos, 0f);
        break;
      }
    }
    else control.transform.localPosition = panel.transform.localPosition;
  }

  enum Pos
  {
    In,
    Out,
  }

  enum State
  {
    Idle,
    Pull,
    Drag,
    FinishDrag,
  }

  /// <summary>
  /// Stops any running easing, then eases the panel to the origin for In or to panelPullOutCoord on
  /// x or y for Out.
  /// </summary>
  private void StartEasing(Pos p, EZAnimation.EASING_TYPE et, float duration, EZAnimation.CompletionDelegate onComplete)
  {
    if (easing != null)
    {
      easing.Clear();
      easing.Stop();
    }

    Vector3 end = Vector3.zero;
    switch (viewType)
    {
    default:
    case ViewType.LEFT:
    case ViewType.RIGHT:
      end = (p == Pos.Out) ? new Vector3(panelPullOutCoord, 0f, 0f) : new Vector3(0f, 0f, 0f);
      break;
    case ViewType.TOP:
    case ViewType.BOTTOM:
      end = (p == Pos.Out) ? new Vector3(0f, panelPullOutCoord, 0f) : new Vector3(0f, 0f, 0f);
      break;
    }

    easing = AnimatePosition.Do(panel, EZAnimation.ANIM_MODE.To, end, EZAnimation.GetInterpolator(et), duration, 0f, null, onComplete);
    startedAnimation = true;
  }

  private void EasingComplete(EZAnimation anim)
  {
    state = State.Idle;
    startedAnimation = false;
    easing = null;
  }

  /// <summary>
  /// The Out coordinate and strike width both depend on the text size, so both are recomputed after
  /// the text changes.
  /// </summary>
  private void UpdateText()
  {
    if (taskText != null) textLoc.Localize(taskText.Value);
    UpdatePullOutCoord();
    UpdateStrikeWidth();
  }

  /// <summary>
  /// Re-localizes the current text and, if the panel is not In, re-eases it to the new Out
  /// coordinate.
  /// </summary>
  public void Localize()
  {
    if (taskText != null) textLoc.Localize();
    UpdatePullOutCoord();
    UpdateStrikeWidth();

    if (pos == Pos.In) return;
    PullOut(true);
  }

  private void UpdatePullOutCoord()
  {
    switch (viewType)
    {
    default:
    case ViewType.RIGHT:
      // Example: a text x of 20, width of 200 and tail of 15 give -235. A width of 900 would give
      // -935, which the limit raises to -830.
      panelPullOutCoord = -(text.transform.localPosition.x + TextSize() + tailSpace);
      panelPullOutCoord = Mathf.Max(panelPullOutCoord, panelPullOutLimit);
      break;

    case ViewType.LEFT:
      panelPullOutCoord = -text.transform.localPosition.x + TextSize() + tailSpace;
      panelPullOutCoord = Mathf.Min(panelPullOutCoord, panelPullOutLimit);
      break;

    case ViewType.TOP:
      panelPullOutCoord = -(text.transform.localPosition.y + TextSize() + tailSpace);
      panelPullOutCoord = Mathf.Max(panelPullOutCoord, panelPullOutLimit);
      break;

    case ViewType.BOTTOM:
      panelPullOutCoord = -text.transform.localPosition.y + TextSize() + tailSpace;
      panelPullOutCoord = Mathf.Min(panelPullOutCoord, panelPullOutLimit);
      break;
    }

    // Drags are limited by panelPullOutLimit, not by the text-based Out coordinate.
    panelDragLimit = panelPullOutLimit;
  }

  /// <summary>
  /// Width is the text width plus twice the horizontal offset between the text and the strike. The
  /// line is tilted to rise strikeAscend over that width: w 200 with an ascent of 10 gives
  /// atan2(10, 200), about 2.9 degrees.
  /// </summary>
  private void UpdateStrikeWidth()
  {
    if (strike == null) return;

    // compute local center
    float xCenter = (text.transform.position.x - strike.transform.position.x);
    // compute new width
    float w = TextSize() + xCenter * 2f;
    strike.SetSize(w, strike.height);

    float r = Mathf.Atan2(strikeAscend, w);
    strike.transform.localRotation = Quaternion.Euler(0f, 0f, r * Mathf.Rad2Deg);
  }

  /// <summary>
  /// Maps the text's TopLeft and BottomRight corners through its world position and rotation at
  /// unit scale, and returns their distance along the view axis.
  /// </summary>
  private float TextSize()
  {
    Matrix4x4 mtx = Matrix4x4.TRS(text.transform.position, text.transform.rotation, Vector3.one);
    Vector3 pt1 = mtx.MultiplyPoint3x4(text.TopLeft);
    Vector3 pt2 = mtx.MultiplyPoint3x4(text.BottomRight);
    switch (viewType)
    {
    case ViewType.LEFT:
    case ViewType.RIGHT:
      return Mathf.Abs(pt2.x - pt1.x);

    case ViewType.TOP:
    case ViewType.BOTTOM:
      return Mathf.Abs(pt2.y - pt1.y);

    default:
      return 0f;
    }
  }

  /// <summary>
  /// Waits pullDuration for the pull-out, grows the strike from 0 to full over strikeDuration, then
  /// holds for strikeDelay. performStrike blocks Update's text swap and dismiss throughout, so with
  /// values of 1, 1 and 0.5 the block lasts about 2.5 s.
  /// </summary>
  private IEnumerator PerformStrike()
  {
    performStrike = true;
    if (strike != null)
    {
      strike.TruncateRight(0f);
      strike.SetRenderableRecursively(isVisible);
    }

    yield return new WaitForSeconds(pullDuration);

    float t = 0f;
    while (t < strikeDuration)
    {
      t += Time.deltaTime;
      if (strike != null)
      {
        strike.TruncateRight(Mathf.Clamp01(t / strikeDuration));
      }
      yield return new WaitForEndOfFrame();
    }

    yield return new WaitForSeconds(strikeDelay);

    performStrike = false;
  }

  private void PerformStrikeImmediate()
  {
    if (strike == null) return;

    strike.TruncateRight(1f);
    strike.SetRenderableRecursively(isVisible);
  }

  /// <summary>
  /// Scales the text to scale and back with a spring, each half taking t/2. At the same time it
  /// fades the text to red over t/2, then calls middle and either plays the object's animation or
  /// fades back to white when doEnd is true.
  /// </summary>
  public void PulseText(float t, float scale, Action middle, bool doEnd)
  {
    AnimateScale.Do(
      text.gameObject,
      EZAnimation.ANIM_MODE.To,
      new Vector3(scale, scale, 1f),
      EZAnimation.GetInterpolator(EZAnimation.EASING_TYPE.Spring),
      t * 0.5f,
      0f,
      null,
      (EZAnimation a) =>
      {
        AnimateScale.Do(
          text.gameObject,
          EZAnimation.ANIM_MODE.To,
          new Vector3(1f, 1f, 1f),
          EZAnimation.GetInterpolator(EZAnimation.EASING_TYPE.Spring),
          t * 0.5f,
          0f,
          null,
          null
        );
      }
    );

    FadeText.Do(
      text,
      EZAnimation.ANIM_MODE.To,
      Color.red,
      EZAnimation.GetInterpolator(EZAnimation.EASING_TYPE.CubicEaseIn),
      t * 0.5f,
      0f,
      null,
      (EZAnimation a) =>
      {
        if (middle != null) middle();
        text.SetColor(Color.red);
        if (!doEnd)
        {
          if (text.gameObject.animation != null)
          {
            text.gameObject.animation.Play();
          }
        }
        else
        {
          FadeText.Do(
            text,
            EZAnimation.ANIM_MODE.To,
            Color.white,
            EZAnimation.GetInterpolator(EZAnimation.EASING_TYPE.CubicEaseIn),
            t * 0.5f,
            0f,
            null,
            null
          );
        }
      }
    );
  }
}
