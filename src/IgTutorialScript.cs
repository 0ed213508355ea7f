/*
 * Provides an abstract base for tutorial missions, with helpers that place hint prefabs such as
 * fingers and arrows on UI parents and coroutines that wait for one specific player action. Each
 * helper loosens some IgTutorialHacks flags or installs a UIManager input filter, waits by polling
 * each frame, then restores or re-blocks input. Hint prefabs created through TutorialPrefab are
 * recorded in a serialized list, so OnDeserialized can rebuild them after a load. Turn waiting
 * subscribes OnWaitStartTurn to TurnStartEvent and tracks this with serialized flags that
 * OnDestroy also reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SaveGameCoroutineSerialize]
public abstract class IgTutorialScript : IgMissionScript
{
    /// <summary>
    /// Records the arguments a hint prefab was created with, so OnDeserialized can build it again;
    /// gameObject is not serialized and is filled in again on load. The slide-in start position is
    /// not stored, so rebuilt prefabs appear directly at their final place.
    /// </summary>
    [SaveGameSerialize]
    public class IntantiatedPrefab
    {
        [Serialize]
        public string name;
        [Serialize]
        public Parent parent;
        [Serialize]
        public string animation;
        [Serialize]
        public Vector3? position;
        [Serialize]
        public float? angle;
        [Serialize]
        public Vector3? worldPosition;
        [DoNotSerialize]
        public GameObject gameObject;

        /// <summary>
        /// Chooses which UI object CreateTutorialPrefab attaches the prefab to; None leaves
        /// parentObj null, so the prefab is not reparented.
        /// </summary>
        public enum Parent
        {
            None,
            LeftUI,
            RightUI,
            MainUI,
            UnitInfoUI,
            UnitInfoUIDescription
        }
    }

    /// <summary>
    /// Persisted so that OnDeserialized can hook the skip action onto the next-turn button again.
    /// </summary>
    [Serialize]
    bool enabledSkipButton = false;

    /// <summary>
    /// Loads "Prefabs/Tutorial/" + name and returns null if that fails. position is a local
    /// position; with worldPosition it becomes an offset from the UI projection of that point,
    /// refreshed every frame. With moveFromPosition the prefab starts there and slides to its final
    /// place before its animation starts. An animationName of "-" stops animation and an empty one
    /// plays every clip in turn.
    /// </summary>
    protected GameObject CreateTutorialPrefab(string name, IntantiatedPrefab.Parent parent, string animationName, Vector3? position = null, float? angle = null, Vector3? worldPosition = null, Vector3? moveFromPosition = null)
    {
        var pref = IgUtils.InstantiatePrefab("Prefabs/Tutorial/" + name, name);

        if (pref == null)
            return null;

        // The switch has no case for None, so for None parentObj stays null.
        GameObject parentObj = null;
        switch (parent)
        {
            case IntantiatedPrefab.Parent.LeftUI:
                parentObj = IgCombatUI.i.TutorialLeft;
                break;
            case IntantiatedPrefab.Parent.RightUI:
                parentObj = IgCombatUI.i.TutorialRight;
                break;
            case IntantiatedPrefab.Parent.MainUI:
                parentObj = IgCombatUI.i.gameObject;
                break;
            case IntantiatedPrefab.Parent.UnitInfoUI:
                parentObj = IgUnitInfoScene.i.tutorialParent;
                break;
            case IntantiatedPrefab.Parent.UnitInfoUIDescription:
                parentObj = IgUnitInfoScene.i.ShopInfo.arrowdesc_place;
                break;
        }

        if (parentObj != null)
        {
            Radical.SetParent(pref, parentObj);
        }

        // worldPosition is used only together with position; if position is null, worldPosition is
        // ignored and no tracking coroutine starts.
        if (position.HasValue)
        {
            if (!worldPosition.HasValue)
                pref.transform.localPosition = position.Value;
            else
            {
                // For example, WaitUserMoveToPoint passes position (0,0,11), so the finger sits on
                // the waypoint's UI projection shifted by 11 in z, and keeps following it.
                pref.transform.localPosition = IgCombatUI.i.WorldToUISpace(worldPosition.Value, 0) + position.Value;
                StartCoroutine(UpdatePrefabWorldPosition(pref, worldPosition.Value, position.Value));
            }
        }

        // Only the z rotation is replaced; x and y keep the prefab's own values.
        // CreateEndTurnFinger, for example, passes 180.
        if (angle.HasValue)
        {
            var angles = pref.transform.localEulerAngles;
            angles.z = angle.Value;
            pref.transform.localEulerAngles = angles;
        }

        if (moveFromPosition.HasValue)
        {
            // pos keeps the final position worked out above, because localPosition is overwritten
            // with the start point on the next line.
            var pos = pref.transform.localPosition;
            pref.transform.localPosition = moveFromPosition.Value;

            // Samples frame 0 of the named clip and then stops it, so during the slide the prefab
            // shows the clip's first pose. The clip is played for real by MoveToPosition on
            // arrival.
            if (pref.animation != null)
            {
                pref.animation.Stop();
                if (!string.IsNullOrEmpty(animationName) && animationName != "-")
                {
                    var state = pref.animation[animationName];
                    if (state != null)
                    {
                        state.time = 0;
                        state.enabled = true;
                        pref.animation.Play(animationName);
                        pref.animation.Sample();
                        state.enabled = false;
                        pref.animation.Stop();
                    }
                }
            }
            StartCoroutine(MoveToPosition(pref, pos, animationName));
        }
        else
        {
            StartPrefabAnimation(pref, animationName);
        }

        return pref;
    }

    /// <summary>
    /// The z value that MakeSkillButtonPointerPosition forces onto skill-button pointer positions.
    /// </summary>
    [DoNotSerialize]
    protected const float actionButtonPointerZOffset = 5;

    /// <summary>
    /// Loops until the object is destroyed; Unity's overloaded == makes a destroyed GameObject
    /// compare equal to null, so DestroyTutorialPrefab ends this coroutine.
    /// </summary>
    IEnumerator UpdatePrefabWorldPosition(GameObject go, Vector3 worldPosition, Vector3 position)
    {
        while (go != null)
        {
            go.transform.localPosition = IgCombatUI.i.WorldToUISpace(worldPosition, 0) + position;
            yield return null;
        }
    }

    /// <summary>
    /// Linear slide over period seconds, driven by accumulated deltaTime: with period 1 and t =
    /// 0.25, the object is a quarter of the way. Once t reaches 1 it snaps exactly to the
    /// destination and starts the animation. go is re-checked every frame because it can be
    /// destroyed mid-slide.
    /// </summary>
    IEnumerator MoveToPosition(GameObject go, Vector3 destinationPosition, string animationName)
    {
        float t = 0;
        float period = 1;

        if (go == null)
            yield break;

        Vector3 initialPosition = go.transform.localPosition;
        while (true)
        {
            if (go == null)
                yield break;

            t += Time.deltaTime;

            if (t >= period)
                break;

            go.transform.localPosition = Vector3.Lerp(initialPosition, destinationPosition, t / period);
            yield return null;
        }

        go.transform.localPosition = destinationPosition;

        StartPrefabAnimation(go, animationName);
    }

    /// <summary>
    /// Does nothing if the object has no Animation component.
    /// </summary>
    void StartPrefabAnimation(GameObject go, string animationName)
    {
        if (go.animation != null)
        {
            if (string.IsNullOrEmpty(animationName))
            {
                StartCoroutine(AnimationSequence(go));
            }
            else
            {
                if (animationName != "-")
                    go.animation.Play(animationName);
                else
                    go.animation.Stop();
            }
        }
    }

    /// <summary>
    /// Walks the Animation component's states in enumeration order, waiting for the current
    /// playback to end before playing the next clip. The first pass waits for whatever is already
    /// playing. Each clip plays once, with no looping, and the sequence stops if the object is
    /// destroyed.
    /// </summary>
    IEnumerator AnimationSequence(GameObject go)
    {
        var state = go.animation.GetEnumerator();
        while (state.MoveNext())
        {
            while (go != null && go.animation.isPlaying)
                yield return null;

            if (go == null)
                break;

            go.animation.Play(((AnimationState)state.Current).name);
        }
    }

    /// <summary>
    /// Live hint prefabs made through TutorialPrefab, serialized for rebuilding on load;
    /// DestroyTutorialPrefab removes entries.
    /// </summary>
    [Serialize]
    readonly List<IntantiatedPrefab> instantiatedPrefabs = new List<IntantiatedPrefab>();

    /// <summary>
    /// The empty animation name makes the prefab play all of its clips in sequence.
    /// </summary>
    protected IntantiatedPrefab TutorialPrefab(string name, IntantiatedPrefab.Parent parent)
    {
        return TutorialPrefab(name, parent, string.Empty, null, null, null, null);
    }

    /// <summary>
    /// Returns null and records nothing when the prefab could not be loaded. moveFromPosition only
    /// affects creation and is not kept in the record.
    /// </summary>
    protected IntantiatedPrefab TutorialPrefab(string name, IntantiatedPrefab.Parent parent, string animationName, Vector3? position = null, float? angle = null, Vector3? worldPosition = null, Vector3? moveFromPosition = null)
    {
        var res = new IntantiatedPrefab
        {
            name = name,
            parent = parent,
            animation = animationName,
            position = position,
            angle = angle,
            worldPosition = worldPosition,
            gameObject = CreateTutorialPrefab(name, parent, animationName, position, angle, worldPosition, moveFromPosition)
        };

        if (res.gameObject == null)
            return null;
        instantiatedPrefabs.Add(res);
        return res;
    }

    /// <summary>
    /// Accepts null, so callers can pass an unset or failed pointer without checking it. Removing
    /// the record keeps the prefab from being rebuilt after a load.
    /// </summary>
    protected void DestroyTutorialPrefab(IntantiatedPrefab prefab)
    {
        if (prefab == null)
            return;

        if (prefab.gameObject != null)
            DestroyObject(prefab.gameObject);

        instantiatedPrefabs.Remove(prefab);
    }

    /// <summary>
    /// Registers this script with lockSaveMission for the length of the dialog. If an input filter
    /// is already installed, it is widened so the dialog UI also gets input, and it is restored
    /// afterwards; with no filter, input is left alone. The main panel is hidden and shown again
    /// around the dialog.
    /// </summary>
    protected IEnumerator TutorialDialog(string character, [LocalizationTag("DialogPhrase")] IgLocalizationTag msgId)
    {
        BrideRia.i.lockSaveMission += this;

        var backupFilter = UIManager.instance.GetInputFilter();
        if (backupFilter != null)
        {
            UIManager.instance.SetInputFilter(p => CheckUIRayDialog(p) || backupFilter(p));
        }
        IgCombatUI.i.HideMainPanel(this);
        yield return Dialog(character, msgId);
        IgCombatUI.i.ShowMainPanel(this);
        UIManager.instance.SetInputFilter(backupFilter);

        BrideRia.i.lockSaveMission -= this;
    }

    /// <summary>
    /// Unlike TutorialDialog, this leaves the main panel hidden and does not touch the input filter
    /// or the save lock.
    /// </summary>
    protected IEnumerator TutorialDialogWithContinue(string character, [LocalizationTag("DialogPhrase")] IgLocalizationTag msgId)
    {
        IgCombatUI.i.HideMainPanel(this);
        yield return DialogWithContinue(character, msgId);
    }

    protected IEnumerator WaitUserMoveToPoint(IgUnit _unit, IgWaypoint point)
    {
        yield return WaitUserMoveToPoint(_unit, point, true);
    }

    /// <summary>
    /// Waits for two things in order: the unit leaves idle, meaning a move was issued, which
    /// removes the finger; then the unit stands on the waypoint's grid cell. It then interrupts the
    /// remaining path so the unit stops there, resets the hacks with SetAll and clears the point.
    /// </summary>
    protected IEnumerator WaitUserMoveToPoint(IgUnit _unit, IgWaypoint point, bool finger)
    {
        IntantiatedPrefab pref = null;
        if (finger)
        {
            pref = TutorialPrefab(
                "GuideMousePointer", IntantiatedPrefab.Parent.MainUI, "Tutorial_Finger_Tap_double",
                new Vector3(0, 0, 11), null, point.transform.position, null);
        }

        ActivatePoint(_unit, point);

        IgTutorialHacks.AllowWalk();
        while (_unit.isIdle)
        {
            yield return null;
        }
        DestroyTutorialPrefab(pref);
        yield return WaitReach(point, _unit);
        _unit.InterruptFollowPath();
        IgTutorialHacks.SetAll();

        DeactivatePoint(point);
    }

    /// <summary>
    /// Compares grid coordinates each frame; it never finishes if the unit never stands on that
    /// cell.
    /// </summary>
    static IEnumerator WaitReach(Component point, IgUnit unit)
    {
        while (IgGrid.i.RemapToCoord(point.transform.position) != unit.coord)
            yield return null;
    }

    /// <summary>
    /// Stores the waypoint's grid cell in selectableCell, which DeactivatePoint sets back to null,
    /// and aims the camera at the midpoint between unit and point.
    /// </summary>
    protected void ActivatePoint(IgUnit _unit, IgWaypoint point)
    {
        point.Activate();
        IgTutorialHacks.selectableCell = IgGrid.i.RemapToCoord(point.transform.position);

        CameraEx(new IgCameraLookAt(IgUtils.Middle(_unit, point)));
    }

    protected void DeactivatePoint(IgWaypoint point)
    {
        point.Deactivate();
        IgTutorialHacks.selectableCell = null;
    }

    /// <summary>
    /// The finger is placed once at the unit's UI projection with no worldPosition, so it does not
    /// follow the unit.
    /// </summary>
    protected IEnumerator WaitUserSelectUnit(IgUnit _unit)
    {
        IntantiatedPrefab pref1 = TutorialPrefab(
            "GuideMousePointer", IntantiatedPrefab.Parent.MainUI, "Tutorial_Finger_Tap_single",
            IgCombatUI.i.WorldToUISpace(_unit.position, 11), null, null, null);

        yield return WaitUserSelectUnitSimple(_unit);

        DestroyTutorialPrefab(pref1);
    }

    /// <summary>
    /// Saves three hack flags, opens input for this unit only, and waits until it becomes the
    /// active ally (player-controlled) or the targeted enemy. Only those three flags are restored;
    /// blockAllyPathInfo or blockEnemySelector stay cleared.
    /// </summary>
    protected IEnumerator WaitUserSelectUnitSimple(IgUnit _unit)
    {
        var oldBlockInput = IgTutorialHacks.blockInput;
        var oldSelectableUnit = IgTutorialHacks.selectableUnit;
        var oldBlockAllyUnitsSwipeButton = IgTutorialHacks.blockAllyUnitsSwipeButton;

        IgTutorialHacks.blockAllyUnitsSwipeButton = false;
        IgTutorialHacks.blockInput = false;
        IgTutorialHacks.selectableUnit = _unit;

        if (IgCombat.i.IsControledByPlayer(_unit))
        {
            IgTutorialHacks.blockAllyPathInfo = false;
            while (IgCombat.i.activeAlly != _unit)
                yield return null;
        }
        else
        {
            IgTutorialHacks.blockEnemySelector = false;
            while (IgCombat.i.targetEnemy != _unit)
                yield return null;
        }

        IgTutorialHacks.blockInput = oldBlockInput;
        IgTutorialHacks.selectableUnit = oldSelectableUnit;
        IgTutorialHacks.blockAllyUnitsSwipeButton = oldBlockAllyUnitsSwipeButton;
    }

    protected IEnumerator WaitUserEndTurn()
    {
        yield return WaitUserEndTurn(true, true);
    }

    /// <summary>
    /// The finger slides from (0,0,11) to (465,-320,8) on the right UI, rotated 180, and is tracked
    /// for rebuilding on load.
    /// </summary>
    protected IntantiatedPrefab CreateEndTurnFinger()
    {
        return TutorialPrefab("GuideMousePointer", IntantiatedPrefab.Parent.RightUI,
                "Tutorial_Finger_Tap_double", new Vector3(465, -320, 8), 180, null, new Vector3(0, 0, 11));
    }

    /// <summary>
    /// Same finger as CreateEndTurnFinger but not recorded in instantiatedPrefabs, so the caller
    /// must destroy it and it is not rebuilt on load.
    /// </summary>
    protected GameObject CreateEndTurnFingerObject()
    {
        return CreateTutorialPrefab("GuideMousePointer", IntantiatedPrefab.Parent.RightUI,
                "Tutorial_Finger_Tap_double", new Vector3(465, -320, 8), 180, null, new Vector3(0, 0, 11));
    }

    protected IEnumerator WaitUserEndTurn(bool showTask, bool showFinger)
    {
        IntantiatedPrefab pref2 = null;
        if (showFinger)
        {
            pref2 = CreateEndTurnFinger();
        }

        // Remembers the task shown before, so it can be shown again after the end turn. If the
        // current task already is the end-turn task, prev_task is empty and nothing is shown
        // again.
        var prev_task = CurrentTask() != IgLocTag.GUI_TUTORIAL_TASK_END_TURN ? CurrentTask() : IgLocalizationTag.empty;
        if (showTask)
        {
            ShowTask(IgLocTag.GUI_TUTORIAL_TASK_END_TURN);
        }

        IgTutorialHacks.blockNextTurn = false;
        // Team1's turn lasts until the player ends it, so leaving this loop means the turn has
        // passed.
        while (IgCombat.i.side == IgUnit.Side.Team1)
        {
            yield return null;
        }
        IgTutorialHacks.SetAll();

        if (showTask)
        {
            TaskComplete();
        }

        DestroyTutorialPrefab(pref2);

        // Brings back the earlier task only if this call replaced it with the end-turn task.
        if (!prev_task.IsEmpty() && showTask)
        {
            ShowTask(prev_task);
        }
    }

    /// <summary>
    /// The ally and enemy buttons use mirrored finger animations; the finger slides in from
    /// (0,0,11).
    /// </summary>
    IntantiatedPrefab CreateEnterUnitInfoFinger(bool _ally, MonoBehaviour button)
    {
        return TutorialPrefab(
            "GuideMousePointer", IntantiatedPrefab.Parent.MainUI, (_ally ? "Tutorial_Finger_Tap_double_45" : "Tutorial_Finger_Tap_double_45ccw"),
            button.transform.position + new Vector3(0, 0, -0.1f), null, null, new Vector3(0, 0, 11));
    }

    /// <summary>
    /// Unblocks the double-tap button for the chosen side until unit info opens. With
    /// otherClickDialog set, a filter that lets all input through but flags presses outside the
    /// button and the in-game menu button is installed. A flagged press limits input to the dialog,
    /// shows a second finger, runs the dialog and puts the filter back. Without otherClickDialog,
    /// clickOther never becomes true.
    /// </summary>
    protected IEnumerator WaitUserEnterUnitInfo(bool _ally, bool finger, System.Func<IEnumerator> otherClickDialog = null)
    {
        var oldBlockUnitDoubltTapButton =
            _ally ? IgTutorialHacks.blockAllyUnitDoubleTapButton : IgTutorialHacks.blockEnemyUnitDoubleTapButton;
        if (_ally)
        {
            IgTutorialHacks.blockAllyUnitDoubleTapButton = false;
        }
        else
        {
            IgTutorialHacks.blockEnemyUnitDoubleTapButton = false;
        }

        IntantiatedPrefab pref = null;
        var button = _ally ? IgCombatUI.i.UnitActions.allyButton : IgCombatUI.i.UnitActions.enemyButton;

        if (finger)
            pref = CreateEnterUnitInfoFinger(_ally, button);

        bool clickOther = false;
        var otherClickFilter = new UIManager.InputFilter(
            p => {
                if (p.evt == POINTER_INFO.INPUT_EVENT.PRESS && !CheckUIRay(p, button) && !CheckUIRay(p, IgCombatUI.i.IngameMenuButton))
                {
                    clickOther = true;
			    }
			
			    return true;
		    });

        if (otherClickDialog != null)
            UIManager.instance.SetInputFilter(otherClickFilter);

        while (!IgCombatUI.i.IsUnitInfoOpen())
        {
            if (clickOther)
            {
                UIManager.instance.SetInputFilter(p => CheckUIRayDialog(p));
                var dialogPref = CreateEnterUnitInfoFinger(_ally, button);
                yield return otherClickDialog();
                DestroyTutorialPrefab(dialogPref);
                UIManager.instance.SetInputFilter(otherClickFilter);
                clickOther = false;
            }

            yield return null;
        }

        DestroyTutorialPrefab(pref);
        // Input is left fully blocked when this returns; the caller must install the next filter.
        UIManager.instance.SetInputFilter(p => false);

        if (_ally)
        {
            IgTutorialHacks.blockAllyUnitDoubleTapButton = oldBlockUnitDoubltTapButton;
        }
        else
        {
            IgTutorialHacks.blockEnemyUnitDoubleTapButton = oldBlockUnitDoubltTapButton;
        }

        yield return Wait(1);
    }

    /// <summary>
    /// The filter lets through non-drag events on the back button and, if enterToMoneyShop is set,
    /// events hitting the money panel; everything else is rejected. After unit info closes, all
    /// input is blocked for one second and then the filter is removed.
    /// </summary>
    protected IEnumerator WaitUserExitFromUnitInfo(bool arrow = false, bool enterToMoneyShop = false)
    {
        IntantiatedPrefab pref = null;
        if (arrow)
        {
            pref = TutorialPrefab("Tutorial_Arrow_Left", IntantiatedPrefab.Parent.UnitInfoUI, "Tutorial_arrow_blinks",
                IgUnitInfoScene.i.backButton.transform.position + new Vector3(40, 0, -150),
                null, null, null);
        }
        else
        {
            pref = TutorialPrefab("GuideMousePointer", IntantiatedPrefab.Parent.UnitInfoUI,
                "Tutorial_Finger_Tap_single_45", IgUnitInfoScene.i.backButton.transform.position + new Vector3(0, 0, -150),
                90, null, null);
        }

        UIManager.instance.SetInputFilter(p =>
            {
                if (p.evt != POINTER_INFO.INPUT_EVENT.DRAG)
                {
                    if (CheckUIRay(p, IgUnitInfoScene.i.backButton))
                        return true;
                }

                if (enterToMoneyShop)
                {
                    if (CheckUIRayMoneyShop(p))
                    {
                        return true;
                    }
                }

                return false;
            }
        );

        while (IgCombatUI.i.IsUnitInfoOpen())
        {
            yield return null;
        }

        DestroyTutorialPrefab(pref);
        UIManager.instance.SetInputFilter(p => false);
        yield return Wait(1);
        UIManager.instance.RemoveInputFilter();
    }


    /// <summary>
    /// Completion depends on _condition, polled each frame, not on the tap itself. Presses outside
    /// _element set tapOtherPlace, which shows a dialog only when otherTapMessage is not empty.
    /// Because TutorialDialog widens the current filter, both the dialog and _element stay tappable
    /// during it.
    /// </summary>
    protected IEnumerator WaitUserTapOnUnitInfoElement(GameObject _element, Func<bool> _condition, string _finger = null, Vector3 offset = default(Vector3), float? angle = null,
        string otherTapDialogUnit = null, IgLocalizationTag otherTapMessage = default(IgLocalizationTag), bool enterToMoneyShop = false)
    {
        IntantiatedPrefab pref = null;
        if (string.IsNullOrEmpty(_finger))
        {
            pref = TutorialPrefab("Tutorial_Arrow_Left", IntantiatedPrefab.Parent.UnitInfoUI, "Tutorial_arrow_blinks",
                _element.transform.position + new Vector3(0, 0, -150) + offset, angle, null, null);
        }
        else
        {
            pref = TutorialPrefab("GuideMousePointer", IntantiatedPrefab.Parent.UnitInfoUI, _finger,
                _element.transform.position + new Vector3(0, 0, -150) + offset, angle, null, null);
        }

        bool tapOtherPlace = false;
        UIManager.instance.SetInputFilter(p =>
            {
                if (p.evt != POINTER_INFO.INPUT_EVENT.DRAG)
                {
                    if (CheckUIRay(p, _element))
                        return true;
                }

                if (enterToMoneyShop)
                {
                    if (CheckUIRayMoneyShop(p))
                    {
                        return true;
                    }
                }

                if (p.evt == POINTER_INFO.INPUT_EVENT.PRESS)
                    tapOtherPlace = true;

                return false;
            }
        );

        while (!_condition())
        {
            if (tapOtherPlace && !otherTapMessage.IsEmpty())
            {
                yield return TutorialDialog(otherTapDialogUnit, otherTapMessage);
                tapOtherPlace = false;
            }

            yield return null;
        }

        // Leaves input blocked rather than removing the filter.
        UIManager.instance.SetInputFilter(p => false);
        DestroyTutorialPrefab(pref);
    }

    protected static bool CheckUIRay(POINTER_INFO p, Component obj)
    {
        return CheckUIRay(p, obj.gameObject);
    }

    /// <summary>
    /// Counts only trigger colliders on obj and its children. A hit is accepted only when it lies
    /// within rayDepth and the collider's layer bit is in the pointer's layerMask; for example,
    /// layer 8 gives 256, which is tested against the mask.
    /// </summary>
    protected static bool CheckUIRay(POINTER_INFO p, GameObject obj)
    {
        foreach (var b in obj.GetComponentsInChildren<Collider>())
        {
            if (!b.isTrigger)
                continue;

            RaycastHit hit;
            if (b.Raycast(p.ray, out hit, p.rayDepth))
            {
                if ((1 << b.gameObject.layer & p.layerMask) != 0)
                    return true;
            }
        }

        return false;
    }

    protected static bool CheckUIRayDialog(POINTER_INFO p)
    {
        return CheckUIRay(p, IgDialogUI.i);
    }

    protected static bool CheckUIRayMoneyShop(POINTER_INFO p)
    {
        return CheckUIRay(p, IgMainMenu_Logic_MoneyGemsPanel.i);
    }

    /// <summary>
    /// Records the current side, subscribes the handler only once even if called again while
    /// waiting, asks for the next turn, and waits until the handler sees that the side has changed.
    /// </summary>
    protected IEnumerator AutoNextTurn()
    {
        waitingForTurnStartSide = IgCombat.i.side;
        if (!waitingForTurnStart)
        {
            waitingForTurnStart = true;
            BrideRia.instance.TurnStartEvent += OnWaitStartTurn;
        }

        BrideRia.i.OnNextTurn();

        while (waitingForTurnStart)
            yield return null;
    }

    /// <summary>
    /// Also shows whether OnWaitStartTurn is still subscribed, which OnDestroy checks before
    /// unsubscribing.
    /// </summary>
    [Serialize]
    bool waitingForTurnStart = false;

    [Serialize]
    IgUnit.Side waitingForTurnStartSide;

    /// <summary>
    /// Rebuilds each recorded prefab without a slide-in. Entries whose resource fails to load get a
    /// null gameObject but remain in the list, and ShowTutorialPrefabs skips them.
    /// </summary>
    protected override void OnDeserialized()
    {
        foreach (var pref in instantiatedPrefabs)
        {
            pref.gameObject = CreateTutorialPrefab(pref.name, pref.parent, pref.animation, pref.position, pref.angle, pref.worldPosition, null);
        }

        if (enabledSkipButton)
            EnableSkipButton();

        base.OnDeserialized();
    }

    /// <summary>
    /// Ignores s and reads IgCombat.i.side, comparing it with the side recorded when AutoNextTurn
    /// started.
    /// </summary>
    void OnWaitStartTurn(IgUnit.Side s)
    {
        if (waitingForTurnStartSide != IgCombat.i.side)
        {
            waitingForTurnStart = false;
            BrideRia.instance.TurnStartEvent -= OnWaitStartTurn;
        }
    }

    /// <summary>
    /// Each singleton is touched only if it is instantiated. Removing the input filter here keeps a
    /// tutorial filter from outliving the script.
    /// </summary>
    protected override void OnDestroy()
    {
        if (BrideRia.isInstantiated && waitingForTurnStart )
        {
            BrideRia.instance.TurnStartEvent -= OnWaitStartTurn;
        }

        if (IgPlayerProfile.isInstantiated)
        {
            IgPlayerProfile.i.SwitchToMain();
        }

        if (UIManager.IsInstantiated)
        {
            UIManager.instance.RemoveInputFilter();
        }

        base.OnDestroy();
    }

    /// <summary>
    /// Returns null instead of spawning when no graph node lies at the spawn position (negative
    /// index) or that node is locked.
    /// </summary>
    protected static IgUnit SafeSpawn(IgSpawn spawn)
    {
        var nodeInd = BrideRia.i.graph.FindNodeIndexAt(spawn.position);
        if (nodeInd < 0) // node not found
            return null;

        if (BrideRia.i.graph.IsNodeLocked(nodeInd))
            return null;

        return IgCombat.i.SpawnUnit(spawn);
    }

    /// <summary>
    /// Toggles rendering of every live hint prefab, skipping destroyed ones; OnPause hides them
    /// while the game is paused.
    /// </summary>
    protected void ShowTutorialPrefabs(bool show)
    {
        foreach (var pref in instantiatedPrefabs)
        {
            if (pref.gameObject == null)
                continue;

            pref.gameObject.SetRenderableRecursively(show);
        }
    }

    public override void OnPause(bool p)
    {
        base.OnPause(p);
        ShowTutorialPrefabs(!p);
    }

    /// <summary>
    /// Waits one frame, then quits if the info panel, the button or its skill is missing. The
    /// temporary filter passes all input but treats any press as a request to close. With delay 2,
    /// the info appears after 2 seconds and hides at 6 unless there is a press; a press during the
    /// delay stops it from showing at all. The previous filter is restored at the end.
    /// </summary>
    protected static IEnumerator ShowSkillInfo(bool left, int id, float delay = 0f)
    {
        yield return null;
        if (!IgUnitInfoLong.isInstantiated)
            yield break;

        var buttons = left ? IgCombatUI.i.UnitActions.leftSkillButtons : IgCombatUI.i.UnitActions.rightSkillButtons;
        if (buttons == null || id < 0 || id >= buttons.Length)
            yield break;

        var button = buttons[id];
        if (button == null)
            yield break;

        var skill = left ? IgCombatUI.i.UnitActions.GetLeftButtonSkill(id) : IgCombatUI.i.UnitActions.GetRightButtonSkill(id);
        if (skill == null)
            yield break;

        bool needClose = false;
        var backupFilter = UIManager.instance.GetInputFilter();
        UIManager.instance.SetInputFilter(p =>
            {
                // close this
                if (p.evt == POINTER_INFO.INPUT_EVENT.PRESS)
                {
                    needClose = true;
                }
                return true;
            }
        );

        var startTime = Time.time;

        if (delay > 0)
        {
            while (Time.time < startTime + delay && !needClose)
            {
                yield return null;
            }
        }

        if (!needClose)
        {
            IgUnitInfoLong.instance.StandartShow(button.gameObject.transform.position, skill, true);

            startTime = Time.time;
            while (Time.time < startTime + 4 && !needClose)
            {
                yield return null;
            }

            IgUnitInfoLong.instance.StandartHide();
        }
        UIManager.instance.SetInputFilter(backupFilter);
    }

    /// <summary>
    /// id must be a valid index into the chosen button array; z is forced to
    /// actionButtonPointerZOffset.
    /// </summary>
    protected Vector3 MakeSkillButtonPointerPosition(bool left, int id, Vector3 offset = default(Vector3))
    {
        var buttons = left ? IgCombatUI.i.UnitActions.leftSkillButtons : IgCombatUI.i.UnitActions.rightSkillButtons;
        var pos = buttons[id].transform.position + offset;
        pos.z = actionButtonPointerZOffset;
        return pos;
    }

    /// <summary>
    /// The flag is persisted so OnDeserialized hooks this action again after a load.
    /// </summary>
    protected void EnableSkipButton()
    {
        enabledSkipButton = true;
        IgCombatUI.i.NextTurnButton.balloonAction = OnSkipTutorial;
    }

    /// <summary>
    /// Ends combat as a surrender, replacing the reward with a newly constructed Reward and setting
    /// skipTutorialMode first.
    /// </summary>
    void OnSkipTutorial()
    {
        skipTutorialMode = true;
        IgCombatUI.i.NextTurnButton.HideConfirmation();
        BrideRia.i.reward = new BrideRia.Reward();
        BrideRia.i.StopCombat(BrideRiaState.SURRENDER);
    }
}
