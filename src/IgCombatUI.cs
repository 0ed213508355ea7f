/*
 * Runs the combat screen's interface on its own orthographic UI camera. Start replaces the prefab
 * fields with live instances. HUD groups are then shown or hidden through IgLocker fields keyed by
 * disabler objects. Positions convert between world, viewport, screen and UI space. Taps, touches
 * and keyboard buttons become unit selection, path building, movement and attacks on the IgCombat
 * and BrideRia singletons. Turn, path and input events arrive only after InitHandlers subscribes
 * them. Shared state covers activePath, unitInFocus, a lazily rebuilt possible-target set and
 * touch-tracking fields that separate taps from drags.
 */
#define ENABLE_LOG

using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>
/// The required Camera is the UI camera: its orthographicSize and aspect define UI space for every
/// conversion below, and it is handed to IgUIUtils.StartSprites for each spawned element. Fields
/// assigned in the inspector start as prefab references; Start overwrites each one passed to
/// SpawnUIElement or ResolveUIElement with a scene instance, while UnitStates, UnitEffectSigns,
/// UnitActionPoints and MajorUnitActionPoints stay templates cloned per use.
/// </summary>
[RequireComponent(typeof(Camera))]
public class IgCombatUI : IgSingletonMonoBehaviour<IgCombatUI>
{
    // ---- prefab assings ----
    public UIPanel MainPanel;
    /// <summary>
    /// Also used as its own disabler of the main panel, so showing and dismissing it hides and
    /// restores the main panel as a pair.
    /// </summary>
    public UIPanel SkipDialogsPanel;
    /// <summary>
    /// Templates for per-unit state widgets; CreateUnitUI picks one whose object name equals the
    /// unit's gui_state resource and falls back to index 0.
    /// </summary>
    public IgUnitStateUI[] UnitStates;
    public IgUnitActionsUI UnitActions;
    public IgUnitArrowsUI UnitArrows;
    public IgUnitArrowsUI UnitArrowsOnSpawns;
    /// <summary>
    /// Template cloned once per unit by CreateUnitEffectSignsUI.
    /// </summary>
    public IgUnitEffectSignsUI UnitEffectSigns;
    /// <summary>
    /// Template for flying numbers; MajorUnitActionPoints below is used instead when a change is
    /// flagged major.
    /// </summary>
    public IgUnitActionPointsUI UnitActionPoints;
    public IgUnitActionPointsUI MajorUnitActionPoints;
    public IgUnitMoveCostUI UnitMoveCost;
    public IgDialogUI Dialog;
    public IgArtScreen ArtScreen;
    public IgTaskPanelUI TaskPanel;
    public IgTaskPanelUI CounterPanel;
    public BrideRiaPauseMenu IngameMenu;
    public IgOptionsMenu Options;
    public IgChallengeActiveList ChallengeActiveList;
    public IgGuideTitle HelpGuide;
    public IgNotificationUI Notification;
    public IgNextTurnNotificationUI NextTurnNotification;
    public UIPanel TutorialText;
    public UIPanel TutorialFinish;
    public UIPanel MissionEnd;
    public Transform NopSign;
    public IgIconsManager IconManager;
    public IgTooltipManager TooltipManager;
    public Ig_debugOptions DebugOptions;
    // ---- outer assings ----
    public IgDeadBodyFXManager DeadBodyFX = new IgDeadBodyFXManager();
    /// <summary>
    /// Colours for flying numbers, chosen per change type in OnChangeUnitPoints.
    /// </summary>
    public Color CooldownDecPointsColor = Color.white;
    public Color ReturnFireIncPointsColor = Color.white;
    public Color DamageIncPointsColor = Color.white;
    public Color DamageDecPointsColor = Color.yellow;
    public Color MoneyPointsColor = Color.yellow;
	public GameObject TutorialLeft;
	public GameObject TutorialRight;
    /// <summary>
    /// Drag threshold in touch-point units, compared squared in OnTouchMove: with 40, a finger must
    /// move more than 40 units (squared distance above 1600) before the touch counts as moved.
    /// </summary>
    public float MoveThreshold = 40;
	/// <summary>
	/// Resolved in Start from an existing instance; ResolveUIElement throws if none is found, and
	/// Start then wires OnEndTurn to it.
	/// </summary>
	public IgNextTurnUI NextTurnButton;
	public IgIngameMenuButtonUI IngameMenuButton;
	/// <summary>
	/// HealthColor picks among these three by health ratio thresholds of 0.333 and 0.666.
	/// </summary>
	public Color HiHealthColor;
	public Color MidHealthColor;
	public Color LowHealthColor;
	public Color APColor;
	public Color ActionDecPointsColor;
	public Color ActionIncPointsColor;
	public Color HealthIncPointsColor;
	public Color HealthDecPointsColor;
	public Color ArmorIncPointsColor;
    // ---- fields ----
    [HideInInspector] public readonly IgCombat.PathDetails activePath = new IgCombat.PathDetails();
	/// <summary>
	/// Panel manager on this GameObject, found in Start; it owns MainPanel, SkipDialogsPanel and
	/// MissionEnd.
	/// </summary>
	UIPanelManager Panels;
	/// <summary>
	/// One locker per HUD group; a group's Show or Hide call changes visibility only when the
	/// locker's Unlock or Lock call returns true, so several callers can hide a group
	/// independently.
	/// </summary>
	IgLocker unitStatesDisabled = new IgLocker();
	IgLocker unitEffectSignsDisabled = new IgLocker();
	IgLocker unitArrowsDisabled = new IgLocker();
	IgLocker unitActionsDisabled = new IgLocker();
	IgLocker mainPanelDisabled = new IgLocker();
    IgLocker taskPanelDisabled = new IgLocker();
    IgLocker counterPanelDisabled = new IgLocker();
    /// <summary>
    /// Every effect-sign widget created by CreateUnitEffectSignsUI, toggled together by
    /// ShowEffectSignsUI.
    /// </summary>
    List<IgUnitEffectSignsUI> unitEffectSignsUI = new List<IgUnitEffectSignsUI>();
    /// <summary>
    /// Enemies the active ally's primary skill can reach and see, rebuilt lazily by
    /// UpdatePossibleTargets.
    /// </summary>
    readonly HashSet<IgUnit> unitPossibleTargets = new HashSet<IgUnit>();
    /// <summary>
    /// Set by OnChangeActiveTargets and by IsPossibleTarget when the ally's mod tag changed;
    /// cleared at the start of each rebuild.
    /// </summary>
    bool needUpdatePossibleTargets;
    /// <summary>
    /// Mod tag of the active ally at the last rebuild; a different tag later forces a rebuild.
    /// </summary>
    IgModTag needUpdatePossibleTargetsUnitTag = IgModTag.zero;
    /// <summary>
    /// The unit the scene UI last focused; a tap on a target enemy that is already here counts as
    /// an attack request in HandleTap.
    /// </summary>
    IgUnit unitInFocus;
    // ----
	// ----
    Vector2 touchPoint;
    /// <summary>
    /// True once the current touch has moved past MoveThreshold; OnRelease then skips the tap.
    /// </summary>
    bool touchMoved;
    /// <summary>
    /// Real time when the touch began; set to float.MaxValue after the idle tap fires so it cannot
    /// fire twice for one touch.
    /// </summary>
    float touchTime;
    /// <summary>
    /// Per-unit slot for flying numbers: where the unit stood and the time at which the next number
    /// may show without delay.
    /// </summary>
    struct LastUnitActionPoints
    {
        public Vector3 position;
        public float time;
    }
    /// <summary>
    /// Keyed by unit; entries are removed and re-added on each number, never updated in place.
    /// </summary>
    readonly Dictionary<IgUnit, LastUnitActionPoints> unitsActionPointsTime = new Dictionary<IgUnit, LastUnitActionPoints>();

    /// <summary>
    /// Set by PauseGame and cleared by ResumeGame; each of them returns early when the flag already
    /// has the wanted value.
    /// </summary>
    public bool isPaused { get { return paused; } }
    bool paused;

    // ----  ---- 
    // UNIT UI
    public void CreateUnitUI(IgUnit _unit)
    {
        // A null unit or a unit without a State anchor gets no state widget.
        if (_unit != null)
        {
            Transform t = _unit.GetAnchorTransform(IgUnitResources.Anchor.State);
            if (t != null)
            {
                // Array.FindIndex returns -1 when no template name matches, so the first template
                // is the default.
                var idx = Array.FindIndex(UnitStates, s => s.name == _unit.parms.raw.resources.gui_state);
                if (idx == -1)
                    idx = 0;
                var gob = Radical.AddChild(gameObject, UnitStates[idx].transform);
                var ui = gob.GetComponent<IgUnitStateUI>();
                var rot = ui.transform.localRotation;
                // Turns the widget about the vertical axis by the camera's common yaw minus 150
                // degrees, applied on top of the template's own rotation.
                rot = Quaternion.Euler(new Vector3(0, IgSingletonMonoBehaviour<IgCamera>.i.common.yaw - 150, 0)) * rot;
                ui.transform.localRotation = rot;
                IgUIUtils.StartSprites(ui.gameObject, camera);
                ui.SetUnit(_unit);
                // Visibility follows the states locker at creation time, so a unit spawned while
                // states are hidden stays hidden until ShowUnitStates releases the lock.
                ui.Show(!unitStatesDisabled);
                // Registered in m_States so ShowStatesUI, ShowUnitUI and OnDeserialized can reach
                // it.
                IgUtils.ArrayAppend(ref m_States, ui);
            }
        }
    }
    /// <summary>
    /// Only the first widget bound to the unit is toggled; with no match nothing happens.
    /// </summary>
    public void ShowUnitUI(IgUnit _unit, bool show)
    {
        var idx = System.Array.FindIndex(m_States, obj => obj.unit == _unit);
        if (idx != -1)
            m_States[idx].Show(show);
    }
    /// <summary>
    /// FindIndex is rerun after each removal, so every entry bound to the unit leaves m_States, not
    /// just the first.
    /// </summary>
    public void DestroyUnitUI(IgUnit _unit)
    {
        int idx = -1;
        while ((idx = System.Array.FindIndex(m_States, obj => obj.unit == _unit)) != -1)
            IgUtils.ArrayRemoveAt(ref m_States, idx);
    }
    // ----
    public IgUnitStateUI[] unitStateUI
    {
        // Exposes the live array; it is replaced, not resized in place, by ArrayAppend,
        // ArrayRemoveAt and Array.Resize, so callers holding an old reference see a stale copy.
        get { return m_States; }
    }
    IgUnitStateUI[] m_States = new IgUnitStateUI[0];
    // ---- show_hide ----
    public void ShowMainPanel(object disabler)
    {
        // The next-turn notification and button are re-enabled for this disabler even when other
        // disablers still keep the main panel locked.
        NextTurnNotification.Enable(disabler);
        NextTurnButton.Enable(disabler);
        // The panel returns through the manager only when this release leaves the main-panel
        // locker free.
        if (mainPanelDisabled.Unlock(disabler))
            BringInPanel(MainPanel);
    }
    public void HideMainPanel(object disabler)
    {
        NextTurnNotification.Disable(disabler);
        NextTurnButton.Disable(disabler);
        if (mainPanelDisabled.Lock(disabler))
        {
            // On the first lock the button's hide handler runs and the manager dismisses its
            // panels at once rather than animating.
            NextTurnButton.OnHide();
            Panels.DismissImmediate();
        }
    }

    public void ShowSkipDialogsPanel()
    {
        // The skip panel locks the main panel with itself as disabler; OnSkipDialogsPanelDismissed
        // releases that same lock.
        HideMainPanel(SkipDialogsPanel);
        SkipDialogsPanel.BringIn();
    }
    /// <summary>
    /// Touches only the next-turn pair, leaving the main-panel locker as it is.
    /// </summary>
    public void EnableNextTurnButton(object disabler)
    {
        NextTurnNotification.Enable(disabler);
        NextTurnButton.Enable(disabler);
    }

    public void DisableNextTurnButton(object disabler)
    {
        NextTurnNotification.Disable(disabler);
        NextTurnButton.Disable(disabler);
    }

    public void HideSkipDialogsPanel()
    {
        // Pending dialogs are cleared before the panel leaves. The handler is attached before
        // Dismiss so the main panel comes back once dismissal completes.
        Dialog.Clear();
        SkipDialogsPanel.onDismissed += OnSkipDialogsPanelDismissed;
        SkipDialogsPanel.Dismiss();
    }
    void OnSkipDialogsPanelDismissed()
    {
        ShowMainPanel(SkipDialogsPanel);
    }
    /// <summary>
    /// Releases this disabler's lock on all four unit HUD groups; each group reappears only if no
    /// other disabler still holds it.
    /// </summary>
    public void ShowUnitHUD(object disabler)
    {
        ShowUnitActions(disabler);
        ShowUnitArrows(disabler);
        ShowUnitStates(disabler);
        ShowUnitEffectSigns(disabler);
    }
    public void HideUnitHUD(object disabler)
    {
        HideUnitActions(disabler);
        HideUnitArrows(disabler);
        HideUnitStates(disabler);
        HideUnitEffectSigns(disabler);
    }
    // ----
    public void ShowUnitActions(object disabler)
    {
        if (unitActionsDisabled.Unlock(disabler))
            UnitActions.Show(true);
    }
    public void HideUnitActions(object disabler)
    {
        if (unitActionsDisabled.Lock(disabler))
            UnitActions.Show(false);
    }
    // ----
    public int GetDisablerState(object disabler)
    {
        // Packs which groups this disabler currently locks into bits: 1 actions, 2 arrows, 4
        // states, 8 effect signs. A disabler holding arrows and states gives 6.
        int state = 0;
        if (unitActionsDisabled.IsLockedBy(disabler))
            state |= 1;
        if (unitArrowsDisabled.IsLockedBy(disabler))
            state |= 2;
        if (unitStatesDisabled.IsLockedBy(disabler))
            state |= 4;
        if (unitEffectSignsDisabled.IsLockedBy(disabler))
            state |= 8;
        return state;
    }
    /// <summary>
    /// Only hides: each set bit locks that group for the disabler, and clear bits leave groups
    /// untouched, so this reapplies a mask saved by GetDisablerState but never releases anything.
    /// </summary>
    public void SetDisablerState(int state, object disabler)
    {
        if ((state & 1) != 0)
            HideUnitActions(disabler);
        if ((state & 2) != 0)
            HideUnitArrows(disabler);
        if ((state & 4) != 0)
            HideUnitStates(disabler);
        if ((state & 8) != 0)
            HideUnitEffectSigns(disabler);
    }
    private void ShowStatesUI(bool show)
    {
        // Even when showing, units for which BrideRia.CheckHideUnit returns true keep their
        // widgets hidden. The move-cost display follows the states group.
        foreach (var ui in m_States)
            ui.Show(show && ! BrideRia.CheckHideUnit(ui.unit));
        UnitMoveCost.Show(show);
    }
    private void ShowEffectSignsUI(bool show)
    {
        foreach (var ui in unitEffectSignsUI)
            ui.Show(show);
    }
    public void ShowUnitStates(object disabler)
    {
        if (unitStatesDisabled.Unlock(disabler))
            ShowStatesUI(true);
    }
    public void HideUnitStates(object disabler)
    {
        if (unitStatesDisabled.Lock(disabler))
            ShowStatesUI(false);
    }
    // ----
    public void ShowUnitEffectSigns(object disabler)
    {
        if (unitEffectSignsDisabled.Unlock(disabler))
            ShowEffectSignsUI(true);
    }
    public void HideUnitEffectSigns(object disabler)
    {
        if (unitEffectSignsDisabled.Lock(disabler))
            ShowEffectSignsUI(false);
    }
    // ----
    public void ShowUnitArrows(object disabler)
    {
        if (unitArrowsDisabled.Unlock(disabler))
        {
            UnitArrows.Show(true);
            UnitArrowsOnSpawns.Show(true);
        }
    }
    public void HideUnitArrows(object disabler)
    {
        if (unitArrowsDisabled.Lock(disabler))
        {
            UnitArrows.Show(false);
            UnitArrowsOnSpawns.Show(false);
        }
    }
    // ----
    public void ShowUnitInfo(IgUnit unit)
    {
        // Does nothing when BrideRia refuses unit info or no IgUnitInfoScene exists; otherwise the
        // scene opens on its INFO menu.
        if (!IgSingletonMonoBehaviour<BrideRia>.i.CanShowUnitInfo())
            return;
        if (!IgSingletonMonoBehaviour<IgUnitInfoScene>.isInstantiated)
            return;
        IgSingletonMonoBehaviour<IgUnitInfoScene>.instance.ShowInfo(unit, IgInfoArc.GUImenu.INFO);
    }
    // ----------
    // -- SHOP --
    // ----------
    public void ShowShop(IgUnit unit)
    {
        // Same checks as ShowUnitInfo, but the info scene opens on its SHOP menu.
        if (!IgSingletonMonoBehaviour<BrideRia>.i.CanShowUnitInfo())
            return;
        if (!IgSingletonMonoBehaviour<IgUnitInfoScene>.isInstantiated)
            return;
        IgSingletonMonoBehaviour<IgUnitInfoScene>.instance.ShowInfo(unit, IgInfoArc.GUImenu.SHOP);
    }

    /// <summary>
    /// False whenever the info scene does not exist.
    /// </summary>
    public bool IsUnitInfoOpen()
    {
        if (!IgSingletonMonoBehaviour<IgUnitInfoScene>.isInstantiated)
            return false;
        return IgSingletonMonoBehaviour<IgUnitInfoScene>.i.isActive;
    }

    public void CloseUnitInfo()
    {
        if (IgSingletonMonoBehaviour<IgUnitInfoScene>.isInstantiated)
            IgSingletonMonoBehaviour<IgUnitInfoScene>.i.HideInfo();
    }
    // ----  ----  ---- 
    public void ShowNopSign(Vector2 _ui_pt)
    {
        // Only x and y move; the sign keeps its own z. Stopping first restarts the fade from its
        // start when taps come quickly.
        NopSign.transform.localPosition = new Vector3(_ui_pt.x, _ui_pt.y, NopSign.transform.localPosition.z);
        NopSign.animation.Stop();
        NopSign.animation.Play("AlphaFadeIn");
    }
    public void SetNewTask(IgLocalizationTag strid, Action onTap)
    {
        TaskPanel.BringIn(strid, onTap);
    }
    public void SetTaskComplete()
    {
        TaskPanel.TaskComplete();
    }
    public void ShowTaskPanel(object disabler)
    {
        if (taskPanelDisabled.Unlock(disabler))
            TaskPanel.Show(true);
    }
    public void HideTaskPanel(object disabler)
    {
        if (taskPanelDisabled.Lock(disabler))
            TaskPanel.Show(false);
    }
    /// <summary>
    /// The counter panel receives ready text rather than a localization tag.
    /// </summary>
    public void SetNewCounterText(string txt, Action onTap = null)
    {
        CounterPanel.BringInText(txt, null);
    }
    public void SetCounterComplete()
    {
        CounterPanel.TaskComplete();
    }
    public void ShowCounterPanel(object disabler)
    {
        if (counterPanelDisabled.Unlock(disabler))
            CounterPanel.Show(true);
    }
    public void HideCounterPanel(object disabler)
    {
        if (counterPanelDisabled.Lock(disabler))
            CounterPanel.Show(false);
    }
    // ----  ----  ---- 
    public void ShowTutorialText([LocalizationTag("MiniTutorialText")] IgLocalizationTag strid)
    {
        // The panel is brought in before its IgLocalized child is found and localized; a panel
        // without one shows unchanged text.
        TutorialText.BringIn();
        var loc = TutorialText.GetComponentInChildren<IgLocalized>();
        if (loc != null)
            loc.Localize(strid);
    }
    public void HideTutorialText()
    {
        TutorialText.Dismiss();
    }
    public void ShowTutorialFinish()
    {
        // This object is passed as the owner of the background request.
        if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated)
            IgSingletonMonoBehaviour<IgBackground>.i.Show(this, null);
        TutorialFinish.BringIn();
    }
    public void ShowMissionEnd()
    {
        // Unit HUD groups are hidden with MissionEnd as disabler before the panel comes in through
        // the manager.
        HideUnitHUD(MissionEnd);
        BringInPanel(MissionEnd);
    }
    // ----
    public void ShowUnitBalloon(IgUnit unit, IgLocString text)
    {
        // Units without parameters or marked no_tooltips get no balloon.
        if (unit.parms == null)
            return;
        if (unit.parms.raw.no_tooltips)
            return;
        // The balloon follows the unit's anchor point in the world.
        IgTooltipManager.AnchorFn anchorFn = delegate (out Vector3 pt)
        {
            // Evaluated by the tooltip manager rather than once, so the point tracks the unit's
            // Balloon anchor as it moves.
            pt = unit.GetAnchorPosition(IgUnitResources.Anchor.Balloon);
            return IgTooltipManager.AnchorType.WORLD;
        };
        IgSingletonMonoBehaviour<IgTooltipManager>.i.Show(anchorFn, text);
    }
    // ----  ----  ---- 
    // поиск UI точки по мировой точке
    public Vector2 WorldToUISpace(Vector3 _world_pt)
    {
        // The main (world) camera gives the viewport point; this UI camera's size then maps it to
        // UI space.
        return ViewportToUISpace(UnityEngine.Camera.main.WorldToViewportPoint(_world_pt));
    }
    public Vector3 WorldToUISpace(Vector3 _world_pt, float _ui_z)
    {
        return ViewportToUISpace(UnityEngine.Camera.main.WorldToViewportPoint(_world_pt), _ui_z);
    }

    // преобразования
    public Vector2 ViewportToUISpace(Vector3 _vp_pt)
    {
        // !!!
        // возможно есть местные грабли !!!
        Vector2 p;
        // Viewport 0..1 maps to -half..+half of the UI view. With orthographicSize 5 and aspect
        // 1.6, viewport (0.75, 0.5) gives x = 0.5 × 5 × 1.6 = 4 and y = 0.
        p.x = (_vp_pt.x * 2 - 1) * camera.orthographicSize * camera.aspect;
        p.y = (_vp_pt.y * 2 - 1) * camera.orthographicSize;
        // A world point behind the main camera has negative viewport z, so its x and y are
        // mirrored through the centre.
        if (_vp_pt.z < 0)
            p = -p;
        return p;
    }
    public Vector3 ViewportToUISpace(Vector3 _vp_pt, float _ui_z)
    {
        Vector3 p;
        // Same mapping as the two-component overload; only x and y are mirrored for points behind
        // the camera, and z is replaced by the caller's UI depth.
        p.x = (_vp_pt.x * 2 - 1) * camera.orthographicSize * camera.aspect;
        p.y = (_vp_pt.y * 2 - 1) * camera.orthographicSize;
        if (_vp_pt.z < 0)
        {
            p.x = -p.x;
            p.y = -p.y;
        }
        p.z = _ui_z;
        return p;
    }

    // поиск UI точки по точке на экране
    public Vector2 ScreenToUISpace(Vector2 _screen_pt)
    {
        // Casting to Vector2 drops z, so the value passed on has z 0 and screen points are never
        // mirrored.
        return ViewportToUISpace((Vector2)UnityEngine.Camera.main.ScreenToViewportPoint(_screen_pt));
    }
    public Vector3 ScreenToUISpace(Vector2 _screen_pt, float _ui_z)
    {
        return ViewportToUISpace(UnityEngine.Camera.main.ScreenToViewportPoint(_screen_pt), _ui_z);
    }
    /// <summary>
    /// Inverse of ViewportToUISpace without the mirroring, then the main camera turns the viewport
    /// point into pixels.
    /// </summary>
    public Vector2 UISpaceToScreen(Vector3 _ui_pt)
    {
        return (Vector2)UnityEngine.Camera.main.ViewportToScreenPoint(UISpaceToViewport(_ui_pt));
    }

    public Vector2 UISpaceToViewport(Vector3 _ui_pt)
    {
        Vector2 p;
        // With half-width 8 (size 5, aspect 1.6), UI x 4 gives (4/8 + 1) × 0.5 = 0.75. The UI z is
        // ignored.
        p.x = ((_ui_pt.x / (camera.orthographicSize * camera.aspect) + 1) * 0.5f);
        p.y = ((_ui_pt.y / (camera.orthographicSize) + 1) * 0.5f);
        return p;
    }

    /// <summary>
    /// Width is scaled by twice the half-width and height by twice the half-height, so the two axes
    /// are converted alike.
    /// </summary>
    public Vector2 ScreenSizeToUISpaceSize(Vector2 _sz)
    {
        // With size 5, aspect 1.6 and a 1280-pixel-wide camera, a 128-pixel width gives 128 × 5 ×
        // 1.6 × 2 / 1280 = 1.6 UI units.
        return new Vector2(
            _sz.x * camera.orthographicSize * camera.aspect * 2.0f / camera.pixelWidth,
            _sz.y * camera.orthographicSize * 2.0f / camera.pixelHeight
        );
    }
    // ----
    // клик мыши по кнопке смены хода
    public void OnEndTurn()
    {
        // While the tutorial blocks the next turn, the press is reported to IgTutorialHacks
        // instead.
        if (!IgTutorialHacks.blockNextTurn)
            IgSingletonMonoBehaviour<BrideRia>.instance.OnNextTurn();
        else
            IgTutorialHacks.TryBlocked();
    }

	public void OnMenu()
	{
		// Pausing comes first so input and the unit HUD are locked before the menu opens.
		PauseGame();
        IgSingletonMonoBehaviour<IgCombatUI>.i.HideTaskPanel(this);
        IgSingletonMonoBehaviour<IgCombatUI>.i.HideCounterPanel(this);
		// The task, counter and notification elements are locked with this object; OnBackToPlay
		// releases the same locks.
		HideMainPanel(IgSingletonMonoBehaviour<BrideRiaPauseMenu>.instance);
        Notification.Disable(this);
        NextTurnNotification.Disable(this);

		// Resuming from the menu and exiting the game route back through OnBackToPlay and
		// OnAbortMission.
		IngameMenu.onBackToPlay += OnBackToPlay;
        IngameMenu.onExitGame += OnAbortMission;
		IgSingletonMonoBehaviour<BrideRiaPauseMenu>.instance.ShowPauseMenu ();
	}

    public void OnSkipDialogs()
    {
        Dialog.SkipAll();
    }

	public void PauseGame()
	{
		// Pausing twice is a no-op, so the input disabler, the BrideRia pause registration and the
		// HUD lock are each taken once.
		if (paused)
			return;
		paused = true;
		IgSingletonMonoBehaviour<IgInput>.instance.Disable(this);
		IgSingletonMonoBehaviour<BrideRia>.i.pause += this;
		HideUnitHUD (this);
	}

	public void ResumeGame()
	{
		if (!paused)
			return;
		// Undoes PauseGame in the same order; paused is cleared last, after the HUD is shown
		// again.
		IgSingletonMonoBehaviour<IgInput>.instance.Enable(this);
		IgSingletonMonoBehaviour<BrideRia>.i.pause -= this;
		ShowUnitHUD (this);
		paused = false;
	}

	public void OnBackToPlay()
	{
		// Mirrors OnMenu: resumes, then releases each lock OnMenu took, using the same disabler
		// objects.
		ResumeGame ();
		ShowMainPanel (IngameMenu);
        IgSingletonMonoBehaviour<IgCombatUI>.i.ShowTaskPanel(this);
        IgSingletonMonoBehaviour<IgCombatUI>.i.ShowCounterPanel(this);
        Notification.Enable(this);
        NextTurnNotification.Enable(this);
	}

	public void OnRestartMission()
	{
		// Panels leave before the confirmation box. Yes commits profile changes before restarting.
		// No reopens the menu through OnMenu; PauseGame then returns early because the game is
		// still paused.
		Panels.Dismiss();
		IgSingletonMonoBehaviour<IgMessageBox>.i.ShowMessageBoxYesNo(IgLocTag.GUI_CONFIRM_RESTART_MISSION,
			IgLocTag.GUI_ATTENTION,
			yes => 
			{
				IgSingletonMonoBehaviour<BrideRia>.instance.CommitProfileChanges();
				IgSingletonMonoBehaviour<BrideRia>.instance.RestartMission();
			},
			no => OnMenu()
			);
	}

	public void OnAbortMission()
	{
		// Stops combat as a surrender, dismisses the panels and removes this object from
		// BrideRia's pause.
		IgSingletonMonoBehaviour<BrideRia>.i.StopCombat(BrideRiaState.SURRENDER);
		Panels.Dismiss();
		IgSingletonMonoBehaviour<BrideRia>.i.pause -= this;
	}

	public void OnSelectMission()
	{
		// Same confirmation pattern as OnRestartMission, but yes commits and leaves for the
		// missions list.
		Panels.Dismiss();
        IgSingletonMonoBehaviour<IgMessageBox>.i.ShowMessageBoxYesNo(IgLocTag.GUI_CONFIRM_ABORT_MISSION,
			IgLocTag.GUI_ATTENTION,
			yes => 
			{
				IgSingletonMonoBehaviour<BrideRia>.instance.CommitProfileChanges();
				IgSingletonMonoBehaviour<BrideRia>.i.ExitToMissionsList();
			},
			no => OnMenu()
			);
	}

    /// <summary>
    /// Swaps a prefab reference for a scene instance. An existing instance found by IgPrefabId is
    /// reused and, if asked, reparented under this object. Otherwise the prefab is cloned, either
    /// as a child through Radical.AddChild or as a free object, and the clone gets the prefab's
    /// name back. The ref field then points at the instance.
    /// </summary>
    void SpawnUIElement<T>(ref T obj, bool setParent) where T : Component // IgIconsManager UIPanel Transform
    {
        T replace = IgPrefabId.GetInstance<T>(obj);
        if (replace == null)
        {
            if (setParent)
                replace = Radical.AddChild(gameObject, obj.transform).GetComponent<T>();
            else
                replace = (T)Object.Instantiate(obj);
            replace.gameObject.name = obj.gameObject.name;
        }
        else
        {
            // Assigning transform.parent keeps the world position in Unity, so the old local
            // position is saved and restored to keep the instance where it was placed relative to
            // its parent.
            Vector3 old_pos = replace.transform.localPosition;
            if (setParent)
                replace.transform.parent = transform;
            replace.transform.localPosition = old_pos;
        }
        obj = replace;
    }
    
    void ResolveUIElement<T>(ref T obj) where T: Component
    {
        // Unlike SpawnUIElement, this never creates anything: an element without a live instance
        // throws.
        T replace = IgPrefabId.GetInstance<T>(obj);
        if (replace == null)
            throw new System.Exception();
        obj = replace;
    }
    void Start()
    {
        // Start order matters: elements are spawned first, then buttons are resolved and wired,
        // the three managed panels are registered and deactivated, sprites start on the UI camera,
        // notification events are subscribed, and finally the tutorial side panels are placed.
        IgDebug.Timer("combat_ui").Reset("Start Bgn");

        // The icon manager is the one element cloned without a parent under this UI.
        SpawnUIElement(ref IconManager, false);
        SpawnUIElement(ref MainPanel, true);
        SpawnUIElement(ref SkipDialogsPanel, true);
        SpawnUIElement(ref UnitActions, true);
        SpawnUIElement(ref UnitArrows, true);
        SpawnUIElement(ref UnitArrowsOnSpawns, true);
        SpawnUIElement(ref UnitMoveCost, true);
        SpawnUIElement(ref Dialog, true);
        SpawnUIElement(ref ArtScreen, true);
        SpawnUIElement(ref TaskPanel, true);
        SpawnUIElement(ref CounterPanel, true);
        SpawnUIElement(ref IngameMenu, true);
        SpawnUIElement(ref Options, true);
        SpawnUIElement(ref ChallengeActiveList, true);
        SpawnUIElement(ref HelpGuide, true);
        SpawnUIElement(ref Notification, true);
        SpawnUIElement(ref NextTurnNotification, true);
        SpawnUIElement(ref TutorialText, true);
        SpawnUIElement(ref TutorialFinish, true);
        SpawnUIElement(ref TooltipManager, true);
        SpawnUIElement(ref NopSign, true);
        SpawnUIElement(ref MissionEnd, true);

        ResolveUIElement(ref NextTurnButton);
        NextTurnButton.action = OnEndTurn;

        ResolveUIElement(ref IngameMenuButton);
        IngameMenuButton.button.Clicked = OnMenu;

        // Filled here only if nothing set it earlier.
        if (Panels == null)
            Panels = GetComponent<UIPanelManager>();
        Panels.AddChild(MainPanel.gameObject);
        Panels.AddChild(SkipDialogsPanel.gameObject);
        Panels.AddChild(MissionEnd.gameObject);

        // Every managed panel starts inactive; MainPanel and SkipDialogsPanel are then also
        // dismissed at once so their panel state matches.
        foreach (var panel in Panels.panelsList)
        {
            Util.SetActiveRecursivelySafe(panel.gameObject, false);
        }

        MainPanel.DismissImmediate();
        SkipDialogsPanel.DismissImmediate();

        TutorialText.SetActiveRecursivelySafe(false);
        TutorialFinish.SetActiveRecursivelySafe(false);

        // Input uses this UI camera when IgInput already exists; otherwise it is left unset here.
        if (IgSingletonMonoBehaviour<IgInput>.isInstantiated)
            IgSingletonMonoBehaviour<IgInput>.i.activeCamera = camera;

        IgUIUtils.StartSprites(UnitActions.gameObject, camera);
        IgUIUtils.StartSprites(UnitMoveCost.gameObject, camera);
        IgUIUtils.StartSprites(MainPanel.gameObject, camera);
        IgUIUtils.StartSprites(SkipDialogsPanel.gameObject, camera);

        IgSingletonClassic<IgAchievementsManager>.i.onAchievement += AchievementNotification;
        // Achievements earned before this UI existed are replayed as notifications;
        // AchievementNotification marks each shown once the player dismisses it.
        IgSingletonClassic<IgAchievementsManager>.i.ForeachUnshown(AchievementNotification);
        IgSingletonClassic<IgChallengesManager>.i.onChallengeComplete += ChallengeNotification;

        // Places the tutorial side panels at the edges of a 4:3 area centred in the view. With
        // size 5 and aspect 16/9: halfWidth 8.889, the 4:3 half-width 6.667 and sideOffset 2.222,
        // so the panels sit at x = ∓2.222. At 4:3 both sit at 0. The left panel's z becomes 0; the
        // right keeps its z.
        float halfWidth = camera.orthographicSize * camera.aspect;
        float halfWidth4by3 = camera.orthographicSize * 1.33333f;
        float sideOffset = halfWidth - halfWidth4by3;
        this.TutorialLeft.transform.localPosition = new Vector3(-sideOffset, 0.0f, 0.0f);
        this.TutorialRight.transform.localPosition = new Vector3(sideOffset, 0.0f, this.TutorialRight.transform.localPosition.z);
        IgSingletonMonoBehaviourAuto<IgCursorManager>.i.SetCursor(IgCursor.Default);
        IgDebug.Timer("combat_ui").Checkpoint("Start End");
    }
    // ----  ----  ---- 
    public void InitHandlers()
    {
        // Subscriptions are not guarded, so calling this more than once delivers each event more
        // than once. Three BrideRia events all lead to a plain path rebuild.
        IgSingletonMonoBehaviour<BrideRia>.instance.TurnEndEvent += OnTurnEnd;
        IgSingletonMonoBehaviour<BrideRia>.instance.TurnStartEvent += OnTurnStart;
        IgSingletonMonoBehaviour<BrideRia>.instance.NeedUpdatePath += OnNeedUpdatePath;
        IgSingletonMonoBehaviour<BrideRia>.instance.ChangeWorldEvent += OnNeedUpdatePath;
        IgSingletonMonoBehaviour<BrideRia>.instance.TurnNextEvent += OnNeedUpdatePath;
        IgSingletonMonoBehaviour<IgCombat>.i.NeedClearPath += OnNeedClearPath;
        IgSingletonMonoBehaviour<IgCombat>.i.ChangeActiveAllyEvent += OnChangeActiveAlly;
        IgSingletonMonoBehaviour<IgCombat>.i.ChangeTargetEnemyEvent += OnChangeTargetEnemy;
        IgSingletonMonoBehaviour<IgCombat>.i.ChangeActiveCellEvent += OnChangeActiveTargets;
        IgSingletonMonoBehaviour<IgCombat>.i.ChangeUnitPointsEvent += OnChangeUnitPoints;
        IgSingletonMonoBehaviour<IgInput>.instance.onTap += OnTap;
        IgSingletonMonoBehaviour<IgInput>.instance.onRelease += OnRelease;
        IgSingletonMonoBehaviour<IgInput>.instance.onTouchStart += OnTouch;
        IgSingletonMonoBehaviour<IgInput>.instance.onDoubleTap += OnDoubleTap;
        IgSingletonMonoBehaviour<IgInput>.instance.onTouchIdle += OnTouchIdle;
        IgSingletonMonoBehaviour<IgInput>.instance.onTouchMove += OnTouchMove;
    }

    /// <summary>
    /// Waits one frame, then resets the UI after the saved state has been restored: managed panels
    /// are deactivated, dependent widgets are asked to refresh, and state widgets whose unit is
    /// gone are dropped.
    /// </summary>
    IEnumerator OnDeserialized()
    {
        yield return 0;

        int i = 0;
        while (i < Panels.panelsList.Count)
        {
            Util.SetActiveRecursivelySafe(Panels.panelsList[i].gameObject, false);
            ++i;
        }
    
        UnitActions.UpdateRequired();
        UnitMoveCost.UpdateRequired();
    
        // Removes entries without preserving order: a dead entry swaps with the last live slot and
        // the same index is checked again. For [A, B(no unit), C]: at i=1 B swaps with C, count
        // becomes 2 and i stays 1; C is kept, and the resize leaves [A, C].
        int count = m_States.Length;
        for (i = 0; i < count; ++i)
        {
            if (m_States[i].unit != null)
                m_States[i].UpdateRequired();
            else
                IgUtils.Swap(ref m_States[i--], ref m_States[--count]);
        }
        Array.Resize(ref m_States, count);
        NextTurnNotification.StartWaitForEndTurnNotification();
    }

    // ----  ----  ---- 
    void OnTurnEnd(IgUnit.Side side)
    {
        // The sandclock runs from the end of any side's turn until a player-controlled turn
        // starts.
        NextTurnButton.StartSandclock();
    }

    void OnTurnStart(IgUnit.Side side)
    {
        // Focus and the followed path belong to the previous turn and are dropped.
        unitInFocus = null;
        activePath.Clear();
        // On a player turn a pending delayed Hide is cancelled so it cannot hide a later
        // notification. On other turns the enemy-turn notice hides itself after 2 seconds.
        if (IgSingletonMonoBehaviour<IgCombat>.instance.IsControledByPlayer(side))
        {
            NextTurnButton.StopSandclock();
            NextTurnNotification.Hide();
            NextTurnNotification.CancelInvoke("Hide");
        }
        else
        {
            NextTurnNotification.ShowNextTurnNotification(IgLocTag.MESS_ENEMY_TURN);
            NextTurnNotification.Invoke("Hide", 2.0f);
        }
        // Targets are marked stale before focusing so the next IsPossibleTarget rebuilds for the
        // new side.
        OnChangeActiveTargets();
        if (IgSingletonMonoBehaviour<IgCombat>.instance.IsControledByPlayer(side))
        {
            // Player turns refocus the scene UI on the active ally without moving the camera.
            FocusOnUnit(IgSingletonMonoBehaviour<IgCombat>.i.activeAlly, false);
            NextTurnNotification.StartWaitForEndTurnNotification();
        }
    }

    void BringInPanel(UnityEngine.Object o)
    {
        // Accepts a Component or a GameObject; any other Object passes null to the manager.
        UIPanelBase ui = null;
        if (o is Component)
            ui = (o as Component).GetComponent<UIPanelBase>();
        else if (o is GameObject)
            ui = (o as GameObject).GetComponent<UIPanelBase>();
        Panels.BringIn(ui);
    }

    public Color HealthColor(float healthRatio)
    {
        // Boundaries fall upward: a ratio of 0.333 is already mid and 0.666 is already high; 0.5
        // gives the mid colour.
        if (healthRatio < 0.333f)
            return LowHealthColor;
        if (healthRatio < 0.666f)
            return MidHealthColor;
        return HiHealthColor;
    }

    public Rect ScreenRect()
    {
        // UI-space rectangle of the whole view, centred at the origin: size 5 and aspect 1.6 give
        // (-8, -5) to (8, 5).
        float size = camera.orthographicSize;
        float sizeX = camera.orthographicSize * camera.aspect;
        return Rect.MinMaxRect(-sizeX, -size, sizeX, size);
    }

    // ----  ----  ---- 
    // цели атаки

    public void OnChangeActiveTargets()
    {
        // Only marks the cache; the set is rebuilt on the next IsPossibleTarget call.
        needUpdatePossibleTargets = true;
    }

    void UpdatePossibleTargets()
    {
        // Flag and set are reset first, so every early return below leaves an empty set rather
        // than stale targets.
        needUpdatePossibleTargets = false;
        unitPossibleTargets.Clear();

        var combat = IgSingletonMonoBehaviour<IgCombat>.i;
        var activeAlly = combat.activeAlly;
        var activeCell = combat.activeCell;
        if (activeAlly == null)
            return;

        // Remembered so IsPossibleTarget can tell when the ally's modifications changed without an
        // event.
        needUpdatePossibleTargetsUnitTag = activeAlly.ModTag();
        var coord = activeAlly.coord;
        // When a destination cell is chosen and there is no living target enemy, range is measured
        // from that cell, previewing targets reachable after the move; otherwise from where the
        // ally stands.
        if (activeCell != -1)
        {
            if (combat.targetEnemy == null || !combat.targetEnemy.alive)
                coord = IgSingletonMonoBehaviour<BrideRia>.i.grid[activeCell].coord;
        }

        // An ally without a primary skill has no possible targets.
        var primary = activeAlly.parms.primary;
        if (primary == null)
            return;

        // Each enemy must pass the range check from coord and then the visibility check from coord
        // to enter the set.
        var enemies = combat.FindEnemies(activeAlly);
        for (int i = 0; i < enemies.Length; i++)
        {
            var enemy = enemies[i];
            if (!combat.CheckSkillRange(primary, coord, enemy))
                continue;
            if (!IgCombat.CheckVisibility(coord, enemy))
                continue;
            unitPossibleTargets.Add(enemy);
        }
    }

    public bool IsPossibleTarget(IgUnit target)
    {
        var activeAlly = IgSingletonMonoBehaviour<IgCombat>.i.activeAlly;
        // A changed mod tag forces a rebuild even if no change event arrived; with no active ally
        // only the flag decides.
        if (activeAlly != null && activeAlly.ModTag() != needUpdatePossibleTargetsUnitTag)
            needUpdatePossibleTargets = true;

        if (needUpdatePossibleTargets)
            UpdatePossibleTargets();

        return unitPossibleTargets.Contains(target);
    }

    // ----  ----  ---- 
    // зарисовка летающих очков

    void CreateUnitActionPoints(IgUnit unit, string text, Color color, bool major)
    {
        // Units with flyouts turned off get no numbers.
        if (!unit.showFlyouts)
            return;
        // Numbers arriving close together for one unit are staggered by 0.5 s. First number at
        // t=10: shown now, slot 10.5. Next at t=10.2 in the same place: waits 0.3 s, slot 11.0.
        // Next at 10.3: waits 0.7 s, slot 11.5. Once the unit has moved 0.5 or more, or the slot
        // time has passed, the number shows at once and the slot restarts.
        float MaxTimeShift = 0.5f;
        float MaxDistanceSquare = 0.5f;

        var now = Time.time;
        LastUnitActionPoints last;
        if (unitsActionPointsTime.TryGetValue(unit, out last))
        {
            // Removed before any re-add because Dictionary.Add throws on an existing key.
            unitsActionPointsTime.Remove(unit);

            if (last.time > now && Vector3.Distance(last.position, unit.position) < MaxDistanceSquare)
            {
                LastUnitActionPoints newLast;
                newLast.position = unit.position;
                newLast.time = last.time + MaxTimeShift;
                unitsActionPointsTime.Add(unit, newLast);
                StartCoroutine(CreateUnitActionPointsDelayed(unit, text, color, major, last.time - now));
                return;
            }
        }

        // On a missing key TryGetValue leaves last at its default, so both fields are set here
        // before use.
        last.position = unit.position;
        last.time = now + MaxTimeShift;
        unitsActionPointsTime.Add(unit, last);
        CreateUnitActionPointsNow(unit, text, color, major);
    }

    IEnumerator CreateUnitActionPointsDelayed(IgUnit unit, string text, Color color, bool major, float wait)
    {
        // Waits the slot offset before drawing the number.
        yield return new WaitForSeconds(wait);
        CreateUnitActionPointsNow(unit, text, color, major);
    }

    void CreateUnitActionPointsNow(IgUnit unit, string text, Color color, bool major)
    {
        // Checked again when the number is finally drawn; units without an Interceptors anchor
        // show nothing.
        if (unit == null)
            return;
        if (unit.resources.GetAnchor(IgUnitResources.Anchor.Interceptors) == null)
            return;

        CreateUnitActionPointsAt(unit.GetAnchorPosition(IgUnitResources.Anchor.Interceptors), text, color, major);
    }

    public void CreateUnitActionPointsAt(Vector3 pt, string text, Color color, bool major = false)
    {
        // Major numbers clone the major template; both clones become children of this object and
        // start sprites on the UI camera.
        var parent = major ? MajorUnitActionPoints.transform : UnitActionPoints.transform;
        var ui = Radical.AddChild(gameObject, parent).GetComponent<IgUnitActionPointsUI>();
        IgUIUtils.StartSprites(ui.gameObject, camera);
        ui.Setup(pt, text, color);
    }

    void OnChangeUnitPoints(IgUnit unit, int amount, IgUnit.ChangePoints type)
    {
        // The path is rebuilt on every points change, before the checks below, so AP changes
        // refresh the drawn path even when no number is shown.
        UpdatePath(false);
        if (unit == null)
            return;
        if (!IgSingletonClassic<BrideRiaOptions>.instance.showSpentAp)
            return;
        bool major;
        Color color;
        char chr;
        // Each change type picks a prefix glyph, a colour and the major flag. Text is the glyph
        // plus the absolute amount, so Health -7 gives ">7" in HealthDecPointsColor. Zero action
        // changes and changes on maxi bosses are skipped, armor shows only gains, and unlisted
        // types show nothing.
        switch (type)
        {
            case IgUnit.ChangePoints.Action:
                if (amount == 0 || unit.isMaxiBoss)
                    return;
                color = amount < 0 ? ActionDecPointsColor : ActionIncPointsColor;
                major = false;
                chr = '<';
                break;

            case IgUnit.ChangePoints.Health:
                color = amount >= 0 ? HealthIncPointsColor : HealthDecPointsColor;
                major = false;
                chr = '>';
                break;

            case IgUnit.ChangePoints.ActionMajor:
                if (amount == 0 || unit.isMaxiBoss)
                    return;
                color = amount < 0 ? ActionDecPointsColor : ActionIncPointsColor;
                major = true;
                chr = '<';
                break;

            case IgUnit.ChangePoints.HealthMajor:
                color = amount >= 0 ? HealthIncPointsColor : HealthDecPointsColor;
                major = true;
                chr = '>';
                break;

            case IgUnit.ChangePoints.Armor:
                if (amount <= 0)
                    return;
                color = ArmorIncPointsColor;
                major = false;
                chr = '÷';
                break;

            case IgUnit.ChangePoints.Cooldown:
                color = CooldownDecPointsColor;
                major = true;
                chr = '&';
                break;

            case IgUnit.ChangePoints.ReturnFire:
                color = ReturnFireIncPointsColor;
                major = true;
                chr = 'Æ';
                break;

            case IgUnit.ChangePoints.Damage:
                color = amount >= 0 ? DamageIncPointsColor : DamageDecPointsColor;
                major = true;
                chr = 'æ';
                break;

            default:
                return;
        }

        string text = chr + Mathf.Abs(amount).ToString();
        CreateUnitActionPoints(unit, text, color, major);
    }

    // ----  ----  ---- 
    // ввод
    // ----
    public void OnTouch(Vector2 point)
    {
        // трассировка
        var ray = IgSingletonMonoBehaviour<BrideRia>.i.mainCamera.ScreenPointToRay(point);
        // A touch first hands the traced ray and cell to drop objects, then starts a fresh touch
        // record.
        Vector2 plane_pt;
        int cellId = IgSingletonMonoBehaviour<IgGrid>.i.TraceCell(ray, out plane_pt);

        HandleDropObjects(ray, cellId);

        touchMoved = false;
        touchPoint = point;
        touchTime = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Once set, touchMoved stays true until release or the next touch, even if the finger returns.
    /// </summary>
    void OnTouchMove(Vector2 point)
    {
        if ((touchPoint - point).sqrMagnitude > MoveThreshold * MoveThreshold)
            touchMoved = true;
        OnTouchIdle(point);
    }

    /// <summary>
    /// After longTapPeriod without movement the touch is handled once as a plain tap with all flags
    /// false.
    /// </summary>
    void OnTouchIdle(Vector2 point)
    {
        if (!touchMoved && Time.realtimeSinceStartup - touchTime >= IgInput.longTapPeriod)
        {
            HandleTap(point, false, false, false);
            // forget longTap intent before finger moves or is released
            touchTime = float.MaxValue;
        }
    }

    /// <summary>
    /// A tap reported by input is handled at once, as not a release.
    /// </summary>
    void OnTap(Vector2 point)
    {
        HandleTap(point, false, false, false);
    }

    /// <summary>
    /// A release after a drag does nothing; otherwise it is handled as a tap flagged onRelease,
    /// which limits what HandleTap may do.
    /// </summary>
    void OnRelease(Vector2 point)
    {
        if (!touchMoved)
            HandleTap(point, false, false, true);
        touchMoved = false;
    }

    /// <summary>
    /// Same as a tap, but with doubleTap set, which allows attacking and follows paths at once.
    /// </summary>
    void OnDoubleTap(Vector2 point)
    {
        HandleTap(point, true, false, false);
    }

    /// <summary>
    /// True whenever the active ally is busy, meaning the tap is consumed. The follow on activePath
    /// is interrupted unless the tutorial blocks it; callers return on true.
    /// </summary>
    bool InterruptPath()
    {
        var combat = IgSingletonMonoBehaviour<IgCombat>.i;
        if (combat.activeAlly != null && combat.activeAlly.IsBusy())
        {
            if (!IgTutorialHacks.blockInterruptFollow && activePath.unit != null)
                activePath.unit.InterruptFollowPath();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Resolves a tap to a unit or a cell and acts. A unit tap selects, focuses or attacks. A cell
    /// tap buries a dead enemy, picks a new destination, or on a second tap on the active cell
    /// starts the move.
    /// </summary>
    void HandleTap(Vector2 point, bool doubleTap, bool longTap, bool onRelease)
    {
        if (!IgSingletonMonoBehaviour<BrideRia>.i.mainCamera.enabled)
            return; // main camera is not a window

        // Taps are ignored while BrideRia reports attackers.
        if (IgSingletonMonoBehaviour<BrideRia>.i.HasAttackers())
            return; // trying not to select something other during attack

        var combat = IgSingletonMonoBehaviour<IgCombat>.i;
        var grid = IgSingletonMonoBehaviour<BrideRia>.i.grid;

        // While the ally is busy, release events are ignored so only the touch-down path can
        // interrupt it.
        if (combat.activeAlly != null && combat.activeAlly.IsBusy() && onRelease) // OnTouch must recat instead of OnRelease
            return;

        // трассировка
        var ray = IgSingletonMonoBehaviour<BrideRia>.i.mainCamera.ScreenPointToRay(point);
        // Units are traced first; a cell is traced only when needed below.
        var unit = IgSingletonMonoBehaviour<BrideRia>.i.TraceUnit(ray, true);
        int idx = -1;

        // если нашли юнит, который на тайле не стоит, ищем тайл под ним
        if (unit == null || unit == combat.activeAlly || unit == combat.targetEnemy)
        {
            // Taps that hit nothing, the active ally or the target enemy fall back to the cell
            // under the ray and take whatever unit stands there. If no cell is hit, the cell under
            // the hit unit is used instead.
            Vector2 plane_pt;
            idx = grid.TraceCell(ray, out plane_pt);

            // hit active ally for crattling
            if (idx != -1)
                unit = IgSingletonMonoBehaviour<BrideRia>.i.FindUnitInCell(grid[idx].coord);
            else
            if (unit != null)
                idx = grid.FindCellIndexAt(unit.position); // hit active targetEnemy 
        }
        else
            idx = grid.FindCellIndexAt(unit.position);

        // не нашли вовсе
        if (idx == -1)
        {
            // Tapping outside the grid interrupts a running path or shows the sign, but never on
            // release.
            if (!onRelease)
            {
                if (InterruptPath())
                    return;
                ShowNopSign(ScreenToUISpace(point));
            }

            return;
        }

        // Looked up before branching because only cell taps use it.
        var deadUnits = IgSingletonMonoBehaviour<BrideRia>.i.FindDeadUnitsInCell(grid[idx].coord);
        // показываем информацию
        if (unit != null)
        {
            // A busy ally consumes a unit tap after interrupting its path.
            if (InterruptPath())
                return;

            // A tap on the target enemy that is already focused counts as an attack request below.
            var focus = unit == combat.targetEnemy && unit == unitInFocus;

            // && binds tighter than ||, so a unit is selectable as an ally when ally selection is
            // unblocked, as an enemy when enemy selection is unblocked, or as the tutorial's
            // chosen unit.
            if (combat.IsAlly(unit) && !IgTutorialHacks.blockAllySelect || 
                combat.IsEnemy(unit) && !IgTutorialHacks.blockEnemySelect || unit == IgTutorialHacks.selectableUnit)
            {
                // The active ally and an unfocused target enemy get a camera focus. A focused
                // target falls through to SelectUnit, and so do other units.
                if (unit == combat.activeAlly)
                {
                    FocusOnUnit(unit, true);
                }
                else if (unit == combat.targetEnemy && unit != unitInFocus)
                {
                    FocusOnUnit(unit, true);
                }
                else
                {
                    SelectUnit(unit);
                }
            }
            else
            {
                IgTutorialHacks.TryBlocked();
            }

            if (longTap)
            {
                if ((!IgTutorialHacks.blockAllyUnitDoubleTapButton || !combat.IsAlly(unit)) && (!IgTutorialHacks.blockEnemyUnitDoubleTapButton || !combat.IsEnemy(unit)))
                    ShowUnitInfo(unit);
                else
                    IgTutorialHacks.TryBlocked();
            }
            else
            if (combat.activeAlly != null && combat.targetEnemy != null)
            {
                // Attacking needs a double tap or a tap on the already-focused target, never a
                // release, an unblocked target and a primary skill. A refused skill shows the
                // reason over the active ally, or nothing when CantUseSkillTooltip returns null.
                if (doubleTap || focus)
                {
                    if (!onRelease && !IgTutorialHacks.IsUnitAttackBlocked(combat.targetEnemy) && combat.activeAlly.parms.primary != null)
                    {
                        var cus = combat.CanUseSkill(combat.activeAlly.parms.primary, unit, IgCoord.invalid);
                        if (cus == IgCombat.CantUseSkill.Ok)
                            combat.TryUseSkill(combat.activeAlly.parms.primary, unit);
                        else
                        {
                            var loc = CantUseSkillTooltip(cus, combat.activeAlly.parms.primary);
                            if (loc != null)
                                ShowUnitBalloon(combat.activeAlly, loc);
                        }
                    }
                }
            }
        }
        // нажатие на тайл
        else
        {
            // Cell actions happen on touch-down taps only.
            if (onRelease)
                return;
            // A dead enemy not yet buried, or still holding loot, takes priority over moving: the
            // tap buries it, unless the tutorial blocks burying.
            var deadEnemyUnit = deadUnits.Find(u => (!u.isBuried || u.loot != null) && combat.IsEnemy(u));
            if (deadEnemyUnit != null)
            {
                if (!IgTutorialHacks.blockBury)
                {
                    InterruptPath();
                    deadEnemyUnit.BuryDeadBody();
                }
                return;
            }
            // Cell taps with no living active ally fall to the final else: interrupt or show the
            // sign.
            if (combat.activeAlly != null && combat.activeAlly.alive)
            {
                // При напутствии не могут быть изменены ход или цель
                if (IgTutorialHacks.blockCellSelect)
                {
                    IgTutorialHacks.TryBlocked();
                    if (InterruptPath())
                        return;
                }
                else
                {
                    // A tutorial-chosen cell makes every other cell only interrupt a running path.
                    var scell = IgTutorialHacks.selectableCell;
                    if (scell != null)
                    {
                        int cidx = IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexById(IgTutorialHacks.selectableCell.Value.id);
                        if (cidx != idx)
                        {
                            InterruptPath();
                            return;
                        }
                    }
                    // Non-walkable tiles and tiles whose graph node is disabled for walking are
                    // refused with the sign, after first trying to interrupt a running path.
                    if (grid[idx].type != IgGrid.Cell.Type.Walkable 
                        || combat.IsDisabledWalkableNode(IgSingletonMonoBehaviour<BrideRia>.i.graph
                            .FindNodeIndexAt(grid[idx].coord))
                        )
                    {
                        if (InterruptPath())
                            return;
                        ShowNopSign(ScreenToUISpace(point));
                    }
                    else if (combat.activeCell != idx)
                    {
                        // Tapping a different cell probes a fresh path first. It is accepted if
                        // the path is valid with more than one node, or if the ally has a skill
                        // that can attack from or at that cell. Only then does it become the
                        // active cell and go through UpdatePath, which follows at once on a double
                        // tap.
                        if (InterruptPath())
                            return;
                        IgCombat.PathDetails path = new IgCombat.PathDetails();
                        IgSingletonMonoBehaviour<IgCombat>.i.BuildPath(combat.activeAlly, idx, path);
                        var hasTargetEnemy = combat.activeAlly.CanAttackTargetCellSkill(idx) != null;
                        // Reads as (valid and longer than one node) or hasTargetEnemy.
                        if (path.IsValid() && path.path.Length > 1 || hasTargetEnemy)
                        {
                            IgSingletonMonoBehaviour<BrideRia>.i.OnNewCellSelect();

                            // устанавливаем новую активную тайл
                            combat.activeCell = idx;
                            UpdatePath(doubleTap);
                            // A single tap that yields a movable path restarts the camera threads
                            // around the tapped point. With no movable path and no attack, the
                            // sign is shown.
                            if (activePath.path != null && activePath.path.Length > 1)
                            {
                                if (!doubleTap)
                                {
                                    // идем к новому тайлу, поворачиваемся к новому пути
                                    IgSingletonMonoBehaviour<IgCamera>
                                        .instance.StopThreads()
                                        .AddThread(
                                            new IgCameraTask[] { new IgCameraRestoreZoom() | new IgCameraKeepPoint(point) | new IgCameraWaitUserControl() }
                                        )
                                        .AddThread(new IgCameraUserControl());
                                }
                            }
                            else if (!hasTargetEnemy)
                                ShowNopSign(ScreenToUISpace(point));
                        }
                        else
                            ShowNopSign(ScreenToUISpace(point));
                    }
                    else
                    {
                        // A second tap on the already active cell confirms the move. The path is
                        // rebuilt if empty; with no steps left the cannot-move balloon shows
                        // instead of following.
                        if (!longTap)
                        {
                            if (combat.activeAlly.IsBusy())
                                return;

                            if (IgTutorialHacks.blockUnitMove)
                            {
                                IgTutorialHacks.TryBlocked();
                                return;
                            }
                            if (activePath != null)
                            {
                                if (activePath.path == null || activePath.path.Length == 0)
                                    UpdatePath(doubleTap);
                                if (activePath.path != null && activePath.path.Length > 1)
                                {
                                    // если юнит уже перемещался за ход
                                    if (activePath.stepsAvailable == 0)
                                    {
                                        CantMoveTooltip();
                                    }
                                    else
                                        OnFollowPath(combat.activeAlly);
                                }
                                else if (combat.activeAlly.CanAttackTargetCellSkill(idx) != null)
                                {
                                    // flyPath with aim disabled can become invalid
                                    IgSingletonMonoBehaviour<IgSceneUI>.i.NeedUpdateDrawData();
                                }
                                else
                                    ShowNopSign(ScreenToUISpace(point));
                            }
                        }
                    }
                }
            }
            else
            {
                // No living active ally: interrupt or show the sign.
                if (InterruptPath())
                    return;
                ShowNopSign(ScreenToUISpace(point));
            }
        }
    }

    void HandleDropObjects(Ray ray, int cellIndex)
    {
        // NOTE: prioritize ray-cast over cell-selectable
        var dropObj = IgSingletonMonoBehaviour<IgCombat>.i.TraceDropObject(ray);
        // Only a bonus object reacts; other drop objects are ignored.
        if (dropObj == null)
            dropObj = IgSingletonMonoBehaviour<IgCombat>.i.GetDropObjectAtCell(cellIndex);
        if (dropObj != null)
        {
            var bonus = dropObj.model.GetComponent<IgBonusObject>();
            if (bonus != null)
                bonus.OnTap();
        }
    }

    /// <summary>
    /// Rebuilds activePath from the active ally to the active cell. When follow is set and the path
    /// has more than one node, it tries to follow, subject to tutorial blocks and remaining steps.
    /// A missing or dead ally clears the path instead.
    /// </summary>
    public void UpdatePath(bool follow)
    {
        IgCombat combat = IgSingletonMonoBehaviour<IgCombat>.i;
        if (combat.activeAlly && combat.activeAlly.alive)
        {
            if (combat.BuildPath(combat.activeAlly, combat.activeCell, activePath))
            {
                IgCombat.PathDetails path = activePath;
                if (follow && path.path.Length > 1)
                {
                    if (IgTutorialHacks.blockUnitMove)
                    {
                        IgTutorialHacks.TryBlocked();
                    }
                    else
                    {
                        if (activePath.stepsAvailable == 0)
                        {
                            CantMoveTooltip();
                        }
                        else
                            OnFollowPath(combat.activeAlly);
                    }
                }
            }
        }
        else
            activePath.Clear();
        // после отпускания перетаскивания, нужно обновить ap и mc
        if (IgSingletonMonoBehaviour<IgSceneUI>.isInstantiated)
            IgSingletonMonoBehaviour<IgSceneUI>.instance.NeedUpdateDrawData();
    }

    void OnFollowPath(IgUnit unit)
    {
        // The unit is tracked while it moves only when following started and turbo mode is off.
        if (IgSingletonMonoBehaviour<IgCombat>.i.TryFollowPath(unit, activePath))
        {
            if (!unit.turboMode)
                IgSingletonMonoBehaviour<BrideRia>.i.TrackUnitWhileFollowPath(unit);
        }
    }

    // ---- ----

    void Update()
    {
        // reject if we are cut off from user input by menus or other interactions
        if (!IgSingletonMonoBehaviour<IgInput>.isInstantiated ||
            !IgSingletonMonoBehaviour<IgInput>.i.IsEnabled || 
            !IgSingletonMonoBehaviour<IgCombat>.i.IsControledByPlayer(IgSingletonMonoBehaviour<IgCombat>.i.side))
            return;

        // End Turn goes through the button's Tap so the button's own state rules apply.
        if (Input.GetButtonDown("End Turn"))
            NextTurnButton.Tap();

        // Other keys work only while the next-turn button is in its Normal state and no long info
        // panel is shown.
        if (NextTurnButton.CurrentState == IgNextTurnUI.State.Normal)
        {
            var IsShow = !IgSingletonMonoBehaviour<IgUnitInfoLong>.isInstantiated || !IgSingletonMonoBehaviour<IgUnitInfoLong>.i.IsShow;

            if (IsShow)
            {
                if (Input.GetButtonDown("Unit 1"))
                    SelectUnitWithCheckBlocks(0);
                if (Input.GetButtonDown("Unit 2"))
                    SelectUnitWithCheckBlocks(1);
                if (Input.GetButtonDown("Unit 3"))
                    SelectUnitWithCheckBlocks(2);
                if (Input.GetButtonDown("Switch Unit"))
                    AllyCyclicSwitch();
                if (Input.GetButtonDown("Next Enemy"))
                    EnemyCyclicSwitch(true);
                if (Input.GetButtonDown("Prev Enemy"))
                    EnemyCyclicSwitch(false);

                if (IgSingletonMonoBehaviour<IgCombat>.i.activeAlly != null && Input.GetButtonDown("Unit Info"))
                    if (!IgTutorialHacks.blockAllyUnitDoubleTapButton)
                        IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitInfo(IgSingletonMonoBehaviour<IgCombat>.i.activeAlly);
                    else
                        IgTutorialHacks.TryBlocked();
                if (IgSingletonMonoBehaviour<IgCombat>.i.activeAlly != null && Input.GetButtonDown("Shop"))
                    if (!IgTutorialHacks.blockAllyUnitDoubleTapButton)
                        IgSingletonMonoBehaviour<IgCombatUI>.i.ShowShop(IgSingletonMonoBehaviour<IgCombat>.i.activeAlly);
                    else
                        IgTutorialHacks.TryBlocked();
                if (IgSingletonMonoBehaviour<IgCombat>.i.targetEnemy != null && Input.GetButtonDown("Enemy Info"))
                    if (!IgTutorialHacks.blockEnemyUnitDoubleTapButton)
                        IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitInfo(IgSingletonMonoBehaviour<IgCombat>.i.targetEnemy);
                    else
                        IgTutorialHacks.TryBlocked();
                // Movement uses GetButton, so MoveUnit is called every frame the key is held. Left
                // (0,1), Right (0,-1), Forward (-1,0) and Backward (1,0) are grid offsets from the
                // ally's coord.
                if (Input.GetButton("Move Left"))
                    MoveUnit(new IgCoord(0, 1));
                if (Input.GetButton("Move Right"))
                    MoveUnit(new IgCoord(0, -1));
                if (Input.GetButton("Move Forward"))
                    MoveUnit(new IgCoord(-1, 0));
                if (Input.GetButton("Move Backward"))
                    MoveUnit(new IgCoord(1, 0));
                if (Input.GetButtonDown("Attack"))
                    Attack();
            }
        }
    }

    // нажатие на кнопку движения:
    // 1) ставим активное место
    // 2) обновляем путь
    void MoveUnit(IgCoord shift)
    {
        // Moves the idle active ally one grid step by offset. The neighbour becomes the active
        // cell only if a path with more than one node reaches it, and UpdatePath(true) then starts
        // the follow at once.
        if (IgTutorialHacks.blockMoveByButtons)
            return;
        IgUnit unit = IgSingletonMonoBehaviour<IgCombat>.i.activeAlly;
        if (unit != null && unit.isIdle)
        {
            if (InterruptPath())
                return;

            IgCoord coord = unit.coord + shift;
            IgCombat.PathDetails path = new IgCombat.PathDetails();
            IgSingletonMonoBehaviour<IgCombat>.i.BuildPath(unit, IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexById(coord.id), path);
            if (path.IsValid() && path.path.Length > 1)
            {
                IgSingletonMonoBehaviour<BrideRia>.i.OnNewCellSelect();

                // устанавливаем новую активную тайл
                IgSingletonMonoBehaviour<IgCombat>.i.activeCell = IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexById(coord.id);
                UpdatePath(true);
            }
        }
    }

    // нажатие на кнопку атаки
    void Attack()
    {
        // Fires the primary skill at the current target enemy and target cell. CantUseSkill is not
        // consulted first, unlike the tap path.
        if (IgTutorialHacks.blockUnitAttack)
            return;

        IgUnit active = IgSingletonMonoBehaviour<IgCombat>.i.activeAlly;
        if (active != null)
        {
            IgUnit target = IgSingletonMonoBehaviour<IgCombat>.i.targetEnemy;
            IgCoord cell = IgSingletonMonoBehaviour<IgCombat>.i.targetCell;
            IgSingletonMonoBehaviour<IgCombat>.i.TryUseSkill(active.parms.primary, target, cell);
        }
    }

    void SelectUnitWithCheckBlocks(int idx)
    {
        // Indexes playerTeam directly; slots beyond the team, empty slots and completely dead
        // units are ignored.
        if (IgSingletonMonoBehaviour<IgCombat>.i.playerTeam != null && IgSingletonMonoBehaviour<IgCombat>.i.playerTeam.Length > idx)
        {
            IgUnit unit = IgSingletonMonoBehaviour<IgCombat>.i.playerTeam[idx];
            if (unit != null && !unit.completelyDead)
            {
                if (!IgTutorialHacks.blockAllySelect || IgTutorialHacks.selectableUnit == unit)
                    IgSingletonMonoBehaviour<BrideRia>.i.SelectAlly(unit, true);
                else
                   IgTutorialHacks.TryBlocked();
            }
        }
    }

    // переключение союзных юнитов
    void AllyCyclicSwitch()
    {
        // A blocked ally selection is reported. A tutorial-chosen ally is always selected instead
        // of cycling.
        if (IgTutorialHacks.blockAllySelect)
        {
            IgTutorialHacks.TryBlocked();
            return;
        }
        if (IgTutorialHacks.selectableUnit != null && IgSingletonMonoBehaviour<IgCombat>.i.IsAlly(IgTutorialHacks.selectableUnit))
        {
            IgSingletonMonoBehaviour<BrideRia>.i.SelectAlly(IgTutorialHacks.selectableUnit, true);
            return;
        }
        SwipeUnits(true);
    }

    // переключение вражеских юнитов
    void EnemyCyclicSwitch(bool next)
    {
        if (IgTutorialHacks.blockEnemySelect)
        {
            IgTutorialHacks.TryBlocked();
            return;
        }
        if (IgTutorialHacks.selectableUnit != null && IgSingletonMonoBehaviour<IgCombat>.i.IsEnemy(IgTutorialHacks.selectableUnit))
        {
            SelectEnemy(IgTutorialHacks.selectableUnit, true);
            return;
        }
        // Orders enemies in a greedy nearest chain from the active ally, then steps from the
        // current target. Each step picks the enemy that minimises distance from the previous pick
        // plus half its distance from the ally. This keeps the order stable between presses.
        IgUnit active = IgSingletonMonoBehaviour<IgCombat>.i.activeAlly;
        if (active == null)
            return;
        IgUnit[] enemies = IgUnit.FindAliveUnits(IgSingletonMonoBehaviour<IgCombat>.i.enemySide);
        int count = enemies.Length;
        if (count > 0)
        {
            IgUnit[] shiftUnits = new IgUnit[count];
            IgUnit prev = null;
            for (int i = 0; i < count; i++)
            {
                Vector3 s1 = (prev == null) ? active.position : prev.position;
                int nearIndex = -1;
                float nearDist = float.MaxValue;
                for (int j = 0; j < enemies.Length; j++)
                    if (IgMath.UpdateMin(ref nearDist, (s1 - enemies[j].position).magnitude + (active.position - enemies[j].position).magnitude * 0.5f))
                        nearIndex = j;
                // Always holds while enemies remain, since any finite distance beats
                // float.MaxValue.
                Debug.Assert(nearIndex != -1);
                prev = enemies[nearIndex];
                shiftUnits[i] = prev;
                IgUtils.ArrayRemoveAt(ref enemies, nearIndex);
            }
            int index = (IgSingletonMonoBehaviour<IgCombat>.i.targetEnemy != null) ? Array.IndexOf(shiftUnits, IgSingletonMonoBehaviour<IgCombat>.i.targetEnemy) : -1;
            if (index != -1)
            {
                // count is added so going back from index 0 wraps: with 3 enemies, (0 + 3 - 1) % 3
                // = 2. A target missing from the list restarts at 0.
                index = (index + count + (next ? 1 : -1)) % count;
            }
            else
                index = 0;

            SelectEnemy(shiftUnits[index], true);
        }
    }

    public static void SwipeUnits(bool forward)
    {
        // Works on a copy with empty and completely dead slots removed, so the live team array is
        // unchanged.
        var team = IgUtils.ArrayClone(IgSingletonMonoBehaviour<IgCombat>.i.playerTeam);
        IgUtils.ArrayRemoveIf(ref team, u => u == null || u.completelyDead);
        if (team == null || team.Length == 0)
            return;

        var active = IgSingletonMonoBehaviour<BrideRia>.i.combat.activeAlly;
        int index = Array.IndexOf(team, active);
        // Adding Length - 1 steps back without going negative. With 3 units, forward from 2 gives
        // 3 % 3 = 0 and back from 0 gives 2. When the active ally is absent, IndexOf gives -1, so
        // forward picks the first unit.
        index = forward ? index + 1 : index + team.Length - 1;
        var selected = team[index % team.Length];
        if (selected != null)
        {
            if (!IgTutorialHacks.blockAllySelect || selected == IgTutorialHacks.selectableUnit)
                IgSingletonMonoBehaviour<BrideRia>.i.SelectAlly(selected, true);
            else
                IgTutorialHacks.TryBlocked();
        }
    }

    void LateUpdate()
    {
        // Dead-body effects run after every Update this frame.
        DeadBodyFX.Execute();
    }

    // ---- ----

    // обновление пути, например, перемещение юнитов
    void OnNeedUpdatePath()
    {
        // Rebuilds the path without following it.
        UpdatePath(false);
    }

    void OnNeedClearPath()
    {
        // The scene UI is told to redraw after the path is cleared.
        activePath.Clear();
        IgSingletonMonoBehaviour<IgSceneUI>.instance.NeedUpdateDrawData();
    }

    // ---- ----
    // Camera focusing on Units

    public IgUnit GetUnitInFocus()
    {
        return unitInFocus;
    }

    public void FocusOnUnit(IgUnit unit, bool focusCamera)
    {
        // Repeated focus on the same unit does nothing, including the camera. The scene UI always
        // follows a change. The camera moves only when asked and the unit is not null.
        if (unitInFocus == unit)
            return;
        unitInFocus = unit;
        IgSingletonMonoBehaviour<IgSceneUI>.i.FocusOnUnit(unit);
        if (!focusCamera)
            return;
        if (unit == null)
            return;
        var thread = new IgCameraFocusOnUnit(unit);
        IgSingletonMonoBehaviour<IgCamera>.instance
            .StopThreads()
            .AddThread(
                new IgCameraTask[] { thread, new IgCameraUserControl() }
            );
    }
    public bool SelectUnit(IgUnit _unit)
    {
        // Allies are selected through BrideRia with false as its flag. Every other unit goes to
        // SelectEnemy with the camera on. Returns true for any non-null unit.
        if (_unit == null)
            return false;
        IgCombat combat = IgSingletonMonoBehaviour<IgCombat>.i;
        if (combat.IsAlly(_unit))
        {
            IgSingletonMonoBehaviour<BrideRia>.i.SelectAlly(_unit, false);
            return true;
        }
        return SelectEnemy(_unit, true);
    }

    public bool SelectEnemy(IgUnit _unit, bool changeCamera = false)
    {
        // Dead units are treated as null, so selecting one clears the target.
        if (_unit != null && !_unit.alive)
            _unit = null;

        IgCombat combat = IgSingletonMonoBehaviour<IgCombat>.i;
        // When BrideRia.CheckAllyAim accepts the pair, the camera frames ally and enemy together;
        // otherwise it focuses the enemy alone.
        if (IgSingletonMonoBehaviour<BrideRia>.i.CheckAllyAim(combat.activeAlly, _unit))
        {
            if (changeCamera)
            {
                IgSingletonMonoBehaviour<IgCamera>
                    .instance.StopThreads()
                    .AddThread(
                        new IgCameraTask[] { new IgCameraFocusOnEnemy(combat.activeAlly, _unit), new IgCameraUserControl() }
                    );
            }
        }
        else if (changeCamera)
        {
            IgSingletonMonoBehaviour<IgCamera>
                .instance.StopThreads()
                .AddThread(
                    new IgCameraTask[] { new IgCameraFocusOnUnit(_unit), new IgCameraUserControl() }
                );
        }

        // BrideRia hears only real changes, but the target is always written.
        if (_unit != combat.targetEnemy)
            IgSingletonMonoBehaviour<BrideRia>.i.OnNewEnemySelect(_unit);
        combat.targetEnemy = _unit;

        return true;
    }
    
    void OnChangeActiveAlly()
    {
        // With no active ally, focus falls back to the target enemy; either way targets are marked
        // stale.
        if (IgSingletonMonoBehaviour<IgCombat>.i.activeAlly != null)
            FocusOnUnit(IgSingletonMonoBehaviour<IgCombat>.i.activeAlly, false);
        else
            FocusOnUnit(IgSingletonMonoBehaviour<IgCombat>.i.targetEnemy, false);
        OnChangeActiveTargets();
    }

    void OnChangeTargetEnemy()
    {
        // The mirror of OnChangeActiveAlly: the target enemy first, the active ally as fallback.
        if (IgSingletonMonoBehaviour<IgCombat>.i.targetEnemy != null)
            FocusOnUnit(IgSingletonMonoBehaviour<IgCombat>.i.targetEnemy, false);
        else
            FocusOnUnit(IgSingletonMonoBehaviour<IgCombat>.i.activeAlly, false);
        OnChangeActiveTargets();
    }

    public static IgLocalizationTag NotEnoughApTooltip(IgUnit unit)
    {
        // Units that changed side or are fully upgraded get the full-AP wording.
        if (unit.sideChanged || unit.parms.fullUpgradeAp)
            return IgLocTag.TLP_NOT_ENOUGH_AP_FULL;
        return IgLocTag.TLP_NOT_ENOUGH_AP;
    }

    public static IgLocString CantUseSkillTooltip(IgCombat.CantUseSkill cus, IgSkill skill)
    {
        // Flags are tested in a fixed order and the first match wins: OutOfRange together with
        // Cooldown gives the range message. Other matters only for a gunlayer. With no matching
        // flag, null is returned.
        if ((cus & IgCombat.CantUseSkill.Other) != 0 && skill.owner.IsGunlayer())
            return new IgLocString(IgLocTag.TLP_GUNLAYER_MODE);
        if ((cus & IgCombat.CantUseSkill.WrongTarget) != 0)
            return new IgLocString(IgLocTag.TLP_WRONG_TARGET);
        if ((cus & IgCombat.CantUseSkill.NoPlace) != 0)
            return new IgLocString(IgLocTag.TLP_NO_PLACE);
        if ((cus & IgCombat.CantUseSkill.OutOfRange) != 0)
            return new IgLocString(IgLocTag.TLP_NOT_IN_RANGE);
        if ((cus & IgCombat.CantUseSkill.OutOfVisibility) != 0)
            return new IgLocString(IgLocTag.TLP_NOT_VISIBLE);
        if ((cus & IgCombat.CantUseSkill.Cooldown) != 0)
        {
            // Arguments are elapsed and total cooldown: actualCooldown 3 with 1 turn left gives 2
            // of 3, and the elapsed value never drops below 0.
            var left = IgSingletonMonoBehaviour<IgCombat>.i.CooldownTurnsLeft(skill);
            var right = Mathf.Max(skill.actualCooldown - left, 0);
            return new IgLocString(IgLocTag.TLP_COOLDOWN, right, skill.actualCooldown);
        }
        if ((cus & IgCombat.CantUseSkill.NotEnoughAP) != 0)
            return new IgLocString(NotEnoughApTooltip(skill.owner));
        if ((cus & IgCombat.CantUseSkill.Useless) != 0)
            return new IgLocString(IgLocTag.TLP_USELESS);
        if ((cus & IgCombat.CantUseSkill.Immune) != 0)
            return new IgLocString(IgLocTag.TLP_IMMUNE);
        if ((cus & IgCombat.CantUseSkill.Deny) != 0)
            return new IgLocString(IgLocTag.TLP_DENY);
		return null;
    }

    // не может двигаться
    void CantMoveTooltip()
    {
        // Default wording is the AP message. Gunlayer mode overrides it; otherwise the first
        // s_siege or p_trap effect found decides.
        var unit = IgSingletonMonoBehaviour<IgCombat>.i.activeAlly;
        if (unit == null)
            return;
        IgLocalizationTag tag = NotEnoughApTooltip(unit);
		if (unit.IsGunlayer())
			tag = IgLocTag.TLP_GUNLAYER_MODE;
		else
		{
			foreach (IgCombat.SkillEffect sk in IgSingletonMonoBehaviour<IgCombat>.i.GetSkillEffects(unit))
			{
				if (sk.skill.id == "s_siege")
				{
					tag = IgLocTag.TLP_SIEGE_MODE;
					break;
				}
				if (sk.skill.id == "p_trap")
				{
					tag = IgLocTag.TLP_TRAPPED;
					break;
				}
			}
		}
		ShowUnitBalloon(unit, new IgLocString(tag));
    }

    // ---- ----
    // stats gui

    public void CreateUnitEffectSignsUI(IgUnit unit)
    {
        // A new widget follows the effect-signs locker, so it stays hidden while signs are locked.
        var ui = Radical.AddChild(gameObject, UnitEffectSigns.transform).
            GetComponent<IgUnitEffectSignsUI>();
        IgUIUtils.StartSprites(ui.gameObject, camera);
        ui.unit = unit;
        ui.Show(!unitEffectSignsDisabled);
        unitEffectSignsUI.Add(ui);
    }

    public void DestroyUnitEffectSignsUI(IgUnit unit)
    {
        // Only the first widget bound to the unit leaves the list.
        var ui = unitEffectSignsUI.Find((IgUnitEffectSignsUI p) => p.unit == unit);
        if (ui != null)
            unitEffectSignsUI.Remove(ui);
    }
    // ---- ----
    void AchievementNotification(IgAchievementInfo a)
    {
        // The achievement is marked shown only through the notification's callback.
        Notification.Add(a, () => { IgSingletonClassic<IgAchievementsManager>.i.SetShown(a.idx); });
    }
    void ChallengeNotification(IgChallengeInfo ch)
    {
        Notification.Add(ch, () => { });
    }
    // ----
    public override void OnDestroy()
    {
        // Only the two manager subscriptions made in Start are removed here.
        IgSingletonClassic<IgAchievementsManager>.i.onAchievement -= AchievementNotification;
        IgSingletonClassic<IgChallengesManager>.i.onChallengeComplete -= ChallengeNotification;
        base.OnDestroy();
    }
    // ----
    [LocalizationTag]
    IEnumerator LocalizationTags()
    {
        // Reports the MiniTutorialText field for the IgLocalized under TutorialText, the tag group
        // ShowTutorialText's parameter carries; yields nothing without one.
        var loc = Util.GetComponentInChildrenSafe<IgLocalized>(TutorialText.gameObject);
        if (loc != null)
            yield return new IgLocalizationFieldInfo("MiniTutorialText", loc);
    }
}
