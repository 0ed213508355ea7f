/*
 * Runs a three-slot team selection screen: three UnitModel slots sit on a carousel, and
 * currentCharModel is the slot in front. Icons from IgTeamIconList are clicked or dropped through
 * IconDrop, which places, swaps or previews units, turns the carousel, then validates the team
 * with CheckTeam and writes it to the player profile with TeamSave. The IgInfoArc state sets the
 * mode: NONE means team editing, while INFO and SHOP show only the front unit, which the player
 * can spin by dragging, with easing run in LateUpdate. Start(bool) runs once, and ShowTeam loads
 * the profile team once per profile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Expects unitModels and slideHereElements to hold three entries each: slot arithmetic throughout
/// is modulo 3, and slideHereElements[0] is always treated as the front slot.
/// </summary>
public class IgTeam_Logic : MonoBehaviour
{
    /// <summary>
    /// Every rotation is requested with RotateLeft or RotateRight after handlers are added to
    /// onBegin and onEnd; while IsRotating is true, slot clicks, slot drags, icon drops and
    /// centre-unit drags are all ignored.
    /// </summary>
    public IgTeamCarousel carousel;

    /// <summary>
    /// Enabled only while the screen is shown: ShowTeam turns it on, while HideTeam and Start(true)
    /// turn it off.
    /// </summary>
    public Camera charCam;

    /// <summary>
    /// Passed with replaceUnitsShader to IgUnitResources.CreateDeadModel when a slot's unit is dead
    /// in the profile.
    /// </summary>
    public Shader deadUnitsShader;

    public Shader replaceUnitsShader;

    /// <summary>
    /// Index into unitModels of the slot facing the camera; it starts at 0, and the +1 / +2 modulo
    /// 3 updates keep it in 0..2.
    /// </summary>
    private int currentCharModel;

    /// <summary>
    /// Slot state: isActive marks an occupied slot and hidden marks a model whose body is switched
    /// off, so a slot can be occupied yet hidden (HideUnit(true)).
    /// </summary>
    public IgTeam_Logic.UnitModel[] unitModels;

    public IgTeamIconList iconList;

    /// <summary>
    /// Positions are relative to the front slot: element i shows model (i + currentCharModel) % 3,
    /// and element 0 is also the drag surface for spinning the front unit.
    /// </summary>
    public IgSlideHereElement[] slideHereElements;

    /// <summary>
    /// arcs[0] stays visible in every menu state; the others are shown only in team mode (see
    /// ChangeArcs).
    /// </summary>
    public UIPanel[] arcs;

    public IgGUIInputHelper goButton;

    public UIPanel goPanel;

    public IgInfoArc infoArc;

    /// <summary>
    /// Matched by GameObject name against "GUI_TEAM", "GUI_INFO" and "GUI_SHOP" in ChangeMenuState.
    /// </summary>
    public UIPanel[] statelabels;

    public UIPanel messagePanel;

    public SpriteText messageText;

    /// <summary>
    /// Static, so it can be set from outside an instance; ShowTeam rebuilds the icon list when it
    /// is true, and SetIconTeamList clears it.
    /// </summary>
    public static bool needRestartIconsList = false;

    /// <summary>
    /// Makes Start(bool) run once, whether Unity's Start or ShowTeam / HideTeam reaches it first.
    /// </summary>
    private bool wasStarted;

    /// <summary>
    /// True between ShowTeam and HideTeam; IsTeam needs it, so every team-editing action is blocked
    /// while hidden.
    /// </summary>
    private bool isShow;

    /// <summary>
    /// False until the first ShowTeam after start-up or after OnChangeProfile; while false,
    /// ChangeMenuState does not rebuild models through SetUnit.
    /// </summary>
    private bool wasGettedTeam;

    /// <summary>
    /// Last state given to ChangeMenuState; used to end the "GUI Team" statistics event only when
    /// leaving team mode.
    /// </summary>
    private IgInfoArc.GUImenu prevState;

    /// <summary>
    /// Seconds spent in the current easing; compared against rotateCenterUnitEasing in LateUpdate.
    /// </summary>
    private float nowEasingTime = 0f;

    /// <summary>
    /// Length of every rotation easing in seconds; with 0.3, a frame 0.15 s in lerps halfway.
    /// </summary>
    private float rotateCenterUnitEasing = 0.3f;

    private bool isEasing = false;

    [HideInInspector]
    public bool isUnitRotate = false;

    /// <summary>
    /// Scales release inertia: StartRotateEasing turns by -rotateDeltaEasingAngle * d, and d is 5 *
    /// last drag x, so a last drag delta of 4 gives -5 * 20 = -100.
    /// </summary>
    private float rotateDeltaEasingAngle = 5f;

    /// <summary>
    /// Fixed turn applied per DRAG event, whatever the drag speed; only the sign of the drag
    /// chooses the direction.
    /// </summary>
    private float rotateDeltaAngle = 0.2f;

    /// <summary>
    /// Set during drags when no easing was interrupted by that event; on release it decides whether
    /// an inertia easing starts.
    /// </summary>
    private bool useAutoRotation = false;

    private Quaternion startEasingRotation;

    private Quaternion endEasingRotation;

    /// <summary>
    /// +1 or -1, taken from the sign of the latest drag x; zero counts as -1.
    /// </summary>
    private int rotateCourse = 1;

    /// <summary>
    /// Last drag delta, stored only when its x magnitude exceeds 1, otherwise zero, so a slow final
    /// drag gives no inertia.
    /// </summary>
    private Vector3 oldDelta;

    /// <summary>
    /// Forwards to infoArc.BackFromArc; OnGOClick clears it, and isIdle reports whether it is set.
    /// </summary>
    public IgInfoArc.BackFromArcDelegate backFromTeam
    {
        get
        {
            return this.infoArc.BackFromArc;
        }
        set
        {
            this.infoArc.BackFromArc = value;
        }
    }

    /// <summary>
    /// Fills the slots from profile.team once per profile. Valid entries are packed forward: with
    /// team {"", "B", "C"}, where B and C are bought, slot 0 gets B, slot 1 gets C and slot 2 is
    /// hidden. Each filled slot is given its model only after its icon finishes flying there.
    /// </summary>
    private void GetTeamFromProfile()
    {
        // A profile with no team gets the three starter ids before anything is read.
        if (IgSingletonClassic<IgPlayerProfile>.instance.IsTeamEmpty())
        {
            IgSingletonClassic<IgPlayerProfile>.instance.team = new string[3];
            IgSingletonClassic<IgPlayerProfile>.instance.team[0] = "CHA_Assault_1";
            IgSingletonClassic<IgPlayerProfile>.instance.team[1] = "CHA_Sniper_1";
            IgSingletonClassic<IgPlayerProfile>.instance.team[2] = "CHA_Grenade_1";
        }
        string[] team = IgSingletonClassic<IgPlayerProfile>.instance.team;
        // A missing team, or one whose length differs from the slot count, leaves every slot empty
        // rather than partly filled.
        if (team == null || team.Length != this.unitModels.Length)
        {
            for (int i = 0; i < this.unitModels.Length; i++)
            {
                this.unitModels[i].HideUnit(false);
            }
        }
        else
        {
            // num counts filled slots, so skipped entries (empty or not bought) do not leave gaps.
            int num = 0;
            for (int j = 0; j < team.Length; j++)
            {
                // Only units the profile reports as bought are placed; other ids are dropped here.
                if (team[j] != null && !string.IsNullOrEmpty(team[j]) && IgSingletonClassic<IgPlayerProfile>.instance.UnitWasBuy(team[j]))
                {
                    // Only the stat id and isActive are set now; the model itself is built by
                    // SetUnit in the fly callback.
                    this.unitModels[num].unit.SetStatId(team[j]);
                    this.unitModels[num].isActive = true;
                    num++;
                }
            }
            for (int k = num; k < this.unitModels.Length; k++)
            {
                this.unitModels[k].HideUnit(false);
            }
        }
        this.UpdateMessagePanel();
        // Uses the front slot's statId even when that slot is empty, since no isActive check is
        // made here.
        this.iconList.SetTapIcon(this.unitModels[this.currentCharModel].unit.statId);
        this.SetIconsDraggable();
        for (int l = 0; l < this.unitModels.Length; l++)
        {
            if (this.unitModels[l].isActive)
            {
                // Copied into a local so each fly callback keeps its own slot instead of the loop
                // variable's final value.
                int index = l;
                // Icons fly to slideHereElements[l] by model index; that matches the slot layout
                // only while currentCharModel is 0, as it is before any rotation.
                this.iconList.FlyIconTo(this.unitModels[l].unit.statId, this.slideHereElements[l].emptyBtn.gameObject.transform.position, delegate
                {
                    this.iconList.scrollList.ClipItems();
                    this.unitModels[index].SetUnit(this.unitModels[index].unit.statId, this);
                    // The info arc and carousel tutorial wait for the front slot's icon to land,
                    // so they open over a built model.
                    if (index == this.currentCharModel)
                    {
                        this.ShowInfoArc();
                        this.DialogCarousel();
                    }
                });
            }
        }
    }

    private void Start()
    {
        // Unity's entry point starts the screen hidden; ShowTeam and HideTeam call Start(false) if
        // they run first.
        this.Start(true);
    }

    /// <summary>
    /// Rebuilds the icon list and re-adds the drop and click handlers; hide dismisses its panel at
    /// once, used on the hidden start path.
    /// </summary>
    private void SetIconTeamList(bool hide)
    {
        this.iconList.Restart();
        this.iconList.SetIconDropDelegate(new IgTeamIconList.IconDropDelegate(this.IconDrop));
        this.iconList.SetIconClickDelegate(new IgTeamIconList.IconClickDelegate(this.IconClick));
        this.iconList.ArrowsEnabled = true;
        if (hide)
        {
            this.iconList.parentPanel.DismissImmediate();
        }
        // Cleared after every rebuild, so ShowTeam rebuilds only after someone sets it again.
        IgTeam_Logic.needRestartIconsList = false;
    }

    private void Start(bool hide)
    {
        // Handlers are added with += below, so a second run would register them twice; this guard
        // prevents that.
        if (this.wasStarted)
        {
            return;
        }
        this.wasStarted = true;
        this.SetIconTeamList(hide);
        // The info arc reports menu switches (team/info/shop) and team-list changes back to this
        // class.
        this.infoArc.ChangeState += new IgInfoArc.ChangeStateDelegate(this.ChangeMenuState);
        this.infoArc.UpdateTeamList += new IgInfoArc.UpdateTeamListDelegate(this.UpdateTeamModificators);
        this.AddUnitObjectsToShopRay();
        this.messagePanel.DismissImmediate();
        for (int i = 0; i < this.slideHereElements.Length; i++)
        {
            IgSlideHereElement element = this.slideHereElements[i];
            element.index = i;
            element.ClickCallBack = new IgSlideHereElement.ClickDelegate(this.ClickToUnitPlace);
            element.DragCallBack = new IgSlideHereElement.DragDelegate(this.DragUnitPlace);
        }
        // Dragging the front slot's button, or the info arc's fullscreen panel, spins the front
        // unit; CenterUnitRotateDrag itself ignores team mode.
        this.slideHereElements[0].emptyBtn.AddInputDelegate(new EZInputDelegate(this.CenterUnitRotateDrag));
        // Takes the first IgFullscreenPanel found under fullPanel, including inactive children,
        // and assumes there is at least one.
        IgFullscreenPanel igFullscreenPanel = this.infoArc.infoNew.fullPanel.GetComponentsInChildren<IgFullscreenPanel>(true)[0];
        igFullscreenPanel.AddInputDelegate(new EZInputDelegate(this.CenterUnitRotateDrag));
        if (hide)
        {
            this.isShow = false;
            for (int j = 0; j < this.unitModels.Length; j++)
            {
                // Passing isActive keeps occupied slots occupied while their bodies are hidden.
                this.unitModels[j].HideUnit(this.unitModels[j].isActive);
            }
            this.infoArc.StandartHide(true, true, true);
            for (int k = 0; k < this.statelabels.Length; k++)
            {
                this.statelabels[k].DismissImmediate();
            }
            for (int l = 0; l < this.arcs.Length; l++)
            {
                this.arcs[l].DismissImmediate();
            }
            for (int m = 0; m < this.slideHereElements.Length; m++)
            {
                this.slideHereElements[m].CurrentState = IgSlideHereElement.State.DISABLED;
            }
            this.charCam.enabled = false;
        }
        // Lets the GUI manager query IsUnitEasing while the front unit is easing.
        IgSingletonMonoBehaviour<IgGUIManager>.instance.AddScroll(new IgGUIManager.IsScrollingDelegate(this.IsUnitEasing));
    }

    public void ShowTeam()
    {
        if (!this.wasStarted)
        {
            this.Start(false);
        }
        // Rebuilds without hiding, because the list is about to be shown.
        if (IgTeam_Logic.needRestartIconsList)
        {
            this.SetIconTeamList(false);
        }
        this.goButton.SetClickedAction(new Action(this.OnGOClick));
        this.infoArc.SetBack();
        // Subscribes for unit-resurrection events while shown; HideTeam and OnDestroy remove the
        // handler.
        BrideRiaEvent.AddHandler(new Action<BrideRiaEvent>(this.OnGameEvent));
        this.isShow = true;
        // Resets the icon list's rotate panel when the challenge panel is hidden, so the list
        // shows unrotated.
        if (IgSingletonMonoBehaviour<IgChallengePanel>.isInstantiated && IgSingletonMonoBehaviour<IgChallengePanel>.instance.CurrentState == IgChallengePanel.StateOther.HIDE)
        {
            this.iconList.rotatePanel.gameObject.transform.localRotation = Quaternion.identity;
        }
        this.iconList.parentPanel.BringIn();
        this.iconList.SetListTeamUnits();
        // Re-registered on every show, since the icon set can change between shows.
        this.AddUnitObjectsToShopRay();
        this.SelectCurrentUnit();
        this.iconList.RevertAllDragIconsToBasePosition();
        // First show for this profile loads the team, which shows the info arc from the fly
        // callbacks; later shows re-apply the state, show the arc and offer the new-unit dialog
        // directly.
        if (!this.wasGettedTeam)
        {
            this.GetTeamFromProfile();
            this.ChangeMenuState(this.infoArc.CurrentState, true);
            this.wasGettedTeam = true;
        }
        else
        {
            this.ChangeMenuState(this.infoArc.CurrentState, true);
            this.ShowInfoArc();
            this.CheckNewUnits();
        }
        this.UpdateTeamModificators();
        this.charCam.enabled = true;
        // Snaps the icon panels to match the challenge panel without animation.
        this.ChallengeClickOver();
    }

    /// <summary>
    /// Clears the shop ray list and registers the front slot button plus every current icon sprite,
    /// then refreshes the arc's copy in between.
    /// </summary>
    private void AddUnitObjectsToShopRay()
    {
        this.infoArc.shopList.ClearObjectsToShopRay();
        this.infoArc.shopList.AddObjectsToShopRay(this.slideHereElements[0].emptyBtn);
        this.infoArc.SetShopRayElements();
        List<SpriteRoot> iconsSR = this.iconList.GetIconsSR();
        for (int i = 0; i < iconsSR.Count; i++)
        {
            this.infoArc.shopList.AddObjectsToShopRay(iconsSR[i]);
        }
    }

    /// <summary>
    /// Highlights the front unit's icon, or no icon when the front slot is empty.
    /// </summary>
    private void SelectCurrentUnit()
    {
        if (this.currentCharModel != -1 && this.unitModels[this.currentCharModel].isActive)
        {
            this.iconList.SetTapIcon(this.unitModels[this.currentCharModel].unit.statId);
        }
        else
        {
            this.iconList.SetTapIcon(string.Empty);
        }
    }

    private void ShowInfoArc()
    {
        this.ShowInfoArc(false);
    }

    /// <summary>
    /// Does nothing for an empty front slot, so callers can call it after any rotation or change.
    /// </summary>
    private void ShowInfoArc(bool immediate)
    {
        if (this.unitModels[this.currentCharModel].isActive)
        {
            this.infoArc.StandartShow(this.unitModels[this.currentCharModel].unit, true, true, true, false, immediate, IgInfoArc.GUImenu.NONE);
        }
    }

    private void HideInfoArc()
    {
        this.infoArc.StandartHide(true, true, true);
    }

    /// <summary>
    /// index is the tapped element, relative to the front: with currentCharModel 2 and index 1, the
    /// slot is (1 + 2) % 3 = 0.
    /// </summary>
    private void ClickToUnitPlace(int index)
    {
        if (this.carousel.IsRotating)
        {
            return;
        }
        // In team mode, a tap on the front slot first offers the guide dialog; if it reports it
        // was shown, the tap is consumed.
        if (index == 0 && this.IsTeam() && IgGuideDialog.ShowInfoArcCenterAbout())
        {
            return;
        }
        int num = (index + this.currentCharModel) % 3;
        // Tapping the front unit opens its upgrade/info view instead of rotating.
        if (num == this.currentCharModel)
        {
            if (this.unitModels[num].isActive)
            {
                this.infoArc.OnCharNameUpgradeClick();
            }
            return;
        }
        if (!this.IsTeam())
        {
            return;
        }
        if (this.unitModels[num].isActive)
        {
            // Captured so the onBegin handler marks the slot being rotated to.
            int carCharModel = num;
            this.carousel.onBegin += new Action(this.HideInfoArc);
            this.carousel.onBegin += delegate
            {
                this.SetSlideHere(carCharModel);
            };
            this.carousel.onEnd += new Action(this.ShowInfoArc);
            // Picks the shorter turn: the target one ahead of current gives 0 and rotates left.
            // With current 0, target 1 gives (6+1-1-0)%3 = 0 (left); target 2 gives 7%3 = 1
            // (right). The 6 keeps the sum positive.
            if ((6 + num - 1 - this.currentCharModel) % 3 == 0)
            {
                this.carousel.RotateLeft();
            }
            else
            {
                this.carousel.RotateRight();
            }
            // The front index changes as soon as rotation starts, not when it ends, so the onEnd
            // ShowInfoArc reads the new slot.
            this.currentCharModel = num;
            this.iconList.RevertAllDragIconsToBasePosition();
            this.iconList.SetTapIcon(this.unitModels[this.currentCharModel].isActive ? this.unitModels[this.currentCharModel].unit.statId : string.Empty);
            this.SetIconsDraggable();
        }
    }

    /// <summary>
    /// Handles a swipe on a slot element: UP removes that slot's unit back to the list, and LEFT /
    /// RIGHT rotate the carousel by one step.
    /// </summary>
    private void DragUnitPlace(IgSlideHereElement.Line line, int index)
    {
        if (this.carousel.IsRotating)
        {
            return;
        }
        // -1 marks a drag that did not start on any element.
        if (index == -1)
        {
            return;
        }
        if (!this.IsTeam())
        {
            return;
        }
        int num = (index + this.currentCharModel) % 3;
        switch (line)
        {
            case IgSlideHereElement.Line.UP:
                if (this.unitModels[num].isActive)
                {
                    // HideUnit(false) empties the slot but leaves unit.statId set, so the icon
                    // return animation below can still read the id.
                    this.unitModels[num].HideUnit(false);
                    if (this.IsTeam())
                    {
                        this.UpdateMessagePanel();
                    }
                    if (num == this.currentCharModel)
                    {
                        this.HideInfoArc();
                    }
                    this.iconList.ShowBackIconAnimation(this.unitModels[num].unit.statId);
                    this.SetSlideHere(this.currentCharModel);
                    this.iconList.SetTapIcon(this.unitModels[this.currentCharModel].isActive ? this.unitModels[this.currentCharModel].unit.statId : string.Empty);
                    this.SetIconsDraggable();
                }
                break;
            case IgSlideHereElement.Line.LEFT:
            case IgSlideHereElement.Line.RIGHT:
                if (line == IgSlideHereElement.Line.LEFT)
                {
                    // LEFT moves the front to the next slot and RIGHT to the previous one, since
                    // +2 is -1 modulo 3: from 0, LEFT gives 1 and RIGHT gives 2.
                    this.currentCharModel = (this.currentCharModel + 1) % 3;
                }
                else
                {
                    this.currentCharModel = (this.currentCharModel + 2) % 3;
                }
                // Captured after the update so the onBegin handler gets the new front slot.
                int carCharModel = this.currentCharModel;
                this.carousel.onBegin += new Action(this.HideInfoArc);
                this.carousel.onBegin += delegate
                {
                    this.SetSlideHere(carCharModel);
                };
                this.carousel.onEnd += new Action(this.ShowInfoArc);
                if (line == IgSlideHereElement.Line.LEFT)
                {
                    this.carousel.RotateLeft();
                }
                else
                {
                    this.carousel.RotateRight();
                }
                this.iconList.RevertAllDragIconsToBasePosition();
                this.iconList.SetTapIcon(this.unitModels[this.currentCharModel].isActive ? this.unitModels[this.currentCharModel].unit.statId : string.Empty);
                this.SetIconsDraggable();
                break;
            default:
                return;
        }
    }

    /// <summary>
    /// Handles both icon clicks (current true, via IconClick) and drops at a screen position
    /// (current false). A unit not yet bought is only previewed in the front slot and is not saved.
    /// A bought unit is moved, swapped or placed, and the team is saved at the end.
    /// </summary>
    private void IconDrop(string id, Vector3 pos, bool current, int index)
    {
        // Ignored during rotation, or when the front slot already shows this unit.
        if (this.carousel.IsRotating || (this.unitModels[this.currentCharModel].unit.statId == id && this.unitModels[this.currentCharModel].isActive))
        {
            return;
        }
        IgPlayerProfile.UnitInfo unitInfo = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(id);
        // Preview path: the unit goes into the front slot and the info view opens, and the early
        // return skips TeamSave. ChangeMenuState later restores or clears unbought units when team
        // mode resumes.
        if (!unitInfo.isbuy)
        {
            this.unitModels[this.currentCharModel].SetUnit(id, this);
            this.infoArc.StandartShow(this.unitModels[this.currentCharModel].unit, false, true, true, false, !this.IsTeam(), IgInfoArc.GUImenu.NONE);
            if (this.infoArc.CurrentState != IgInfoArc.GUImenu.INFO)
            {
                this.infoArc.OnCharNameUpgradeClick();
            }
            this.SetSlideHere(this.currentCharModel);
            this.iconList.SetTapIcon(this.unitModels[this.currentCharModel].isActive ? this.unitModels[this.currentCharModel].unit.statId : string.Empty);
            this.SetIconsDraggable();
            return;
        }
        if (current)
        {
            // num is the slot already holding this unit, or -1.
            int num = this.IsVisibleUnit(id);
            if (num == this.currentCharModel)
            {
                this.infoArc.OnCharNameUpgradeClick();
                return;
            }
            // Outside team mode, or when the unit is not placed, it goes straight into the front
            // slot. If it sat in another slot, that slot takes the front's old unit, kept hidden
            // but active when that unit is bought, or emptied when it is not, so no unit shows in
            // two slots.
            if (!this.IsTeam() || num == -1)
            {
                if (num != -1)
                {
                    bool flag = IgSingletonClassic<IgPlayerProfile>.instance.UnitWasBuy(this.unitModels[this.currentCharModel].unit.statId);
                    if (flag)
                    {
                        this.unitModels[num].SetUnit(this.unitModels[this.currentCharModel].unit.statId, this);
                    }
                    this.unitModels[num].HideUnit(flag);
                }
                this.unitModels[this.currentCharModel].SetUnit(id, this);
                this.ShowInfoArc(true);
                this.iconList.SetTapIcon(this.unitModels[this.currentCharModel].isActive ? this.unitModels[this.currentCharModel].unit.statId : string.Empty);
                this.SetIconsDraggable();
                if (this.IsTeam())
                {
                    this.UpdateMessagePanel();
                    this.SetSlideHere(this.currentCharModel);
                }
            }
            else
            {
                int num2 = num;
                this.carousel.onBegin += new Action(this.HideInfoArc);
                this.carousel.onBegin += delegate
                {
                    this.SetSlideHere(num2);
                };
                this.carousel.onEnd += new Action(this.ShowInfoArc);
                if ((6 + num - 1 - this.currentCharModel) % 3 == 0)
                {
                    this.carousel.RotateLeft();
                }
                else
                {
                    this.carousel.RotateRight();
                }
                this.iconList.RevertAllDragIconsToBasePosition();
                this.currentCharModel = num;
                this.iconList.SetTapIcon(this.unitModels[this.currentCharModel].isActive ? this.unitModels[this.currentCharModel].unit.statId : string.Empty);
                this.SetIconsDraggable();
                this.UpdateMessagePanel();
            }
        }
        else
        {
            // Drops away from the front only count in team mode.
            if (!this.IsTeam())
            {
                return;
            }
            int num3 = -1;
            for (int i = 0; i < this.slideHereElements.Length; i++)
            {
                // Each slot button is hit-tested with its own render camera; the first hit wins
                // and is converted from element to model index.
                Ray ray = this.slideHereElements[i].emptyBtn.renderCamera.ScreenPointToRay(pos);
                RaycastHit raycastHit;
                float maxDistance = float.PositiveInfinity;
                if (this.slideHereElements[i].emptyBtn.collider.Raycast(ray, out raycastHit, maxDistance))
                {
                    num3 = (i + this.currentCharModel) % 3;
                    break;
                }
            }
            // Dropped over no slot: only refreshes the highlight and drag state.
            if (num3 == -1)
            {
                this.iconList.SetTapIcon(this.unitModels[this.currentCharModel].isActive ? this.unitModels[this.currentCharModel].unit.statId : string.Empty);
                this.SetIconsDraggable();
            }
            else
            {
                this.unitModels[num3].SetUnit(id, this);
                if (this.IsTeam())
                {
                    this.UpdateMessagePanel();
                }
                if (num3 == this.currentCharModel)
                {
                    this.ShowInfoArc();
                }
                this.iconList.SetTapIcon(this.unitModels[this.currentCharModel].isActive ? this.unitModels[this.currentCharModel].unit.statId : string.Empty);
                this.SetIconsDraggable();
                this.SetSlideHere(this.currentCharModel);
            }
        }
        // Reached only after a bought unit was placed, moved or swapped; TeamSave still writes
        // nothing if the team fails CheckTeam.
        this.TeamSave(false);
        IgGuideDialog.ShowUnitSkinInfo();
    }

    /// <summary>
    /// Returns the first active slot holding id, or -1. Active slots hidden by HideUnit(true) still
    /// count.
    /// </summary>
    private int IsVisibleUnit(string id)
    {
        for (int i = 0; i < this.unitModels.Length; i++)
        {
            if (this.unitModels[i].isActive && this.unitModels[i].unit.statId == id)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// A click is handled as a drop on the front slot; in team mode a bought unit first offers the
    /// guide dialog.
    /// </summary>
    private void IconClick(string id, int index)
    {
        if (IgSingletonClassic<IgPlayerProfile>.instance.UnitWasBuy(id) && this.IsTeam())
        {
            IgGuideDialog.ShowCharIconAbout();
        }
        this.IconDrop(id, Vector3.zero, true, index);
    }

    /// <summary>
    /// Gathers the ids of occupied slots; outside team mode dragging is turned off and those ids
    /// get markers, in team mode the list decides per id through SetDraggableFalse.
    /// </summary>
    private void SetIconsDraggable()
    {
        List<string> list = new List<string>();
        for (int i = 0; i < this.unitModels.Length; i++)
        {
            if (this.unitModels[i].isActive)
            {
                list.Add(this.unitModels[i].unit.statId);
            }
        }
        if (!this.IsTeam())
        {
            this.iconList.SetDraggable(false, false);
            this.iconList.SetTriangles(list);
        }
        else
        {
            this.iconList.SetDraggableFalse(list, true);
        }
    }

    private void ChangeArcs(bool immediate)
    {
        for (int i = 0; i < this.arcs.Length; i++)
        {
            // Arc 0 is shown in every state; the rest only in team mode.
            IgGUIManager.SetStatePanel(this.arcs[i], i == 0 || this.IsTeam(), immediate);
        }
    }

    private void HideArcs(bool immediate)
    {
        IgGUIManager.SetStatePanels(this.arcs, false, immediate);
    }

    /// <summary>
    /// Sets each element's look from the model shown there, mapping model i to element (3 + i -
    /// cur) % 3. With cur 1: model 0 goes to element 2, model 1 to element 0, and model 2 to
    /// element 1. Empty slots show SHOW_ACTIVE only in team mode.
    /// </summary>
    private void SetSlideHere(int cur)
    {
        for (int i = 0; i < this.unitModels.Length; i++)
        {
            IgSlideHereElement.State currentState = IgSlideHereElement.State.HIDE_ACTIVE;
            if (this.IsTeam() && !this.unitModels[i].isActive)
            {
                currentState = IgSlideHereElement.State.SHOW_ACTIVE;
            }
            this.slideHereElements[(3 + i - cur) % 3].CurrentState = currentState;
        }
    }

    /// <summary>
    /// Team editing needs the screen shown and the info arc in its NONE state.
    /// </summary>
    private bool IsTeam()
    {
        return this.isShow && this.infoArc.CurrentState == IgInfoArc.GUImenu.NONE;
    }

    /// <summary>
    /// Checks occupied slots in order, and per slot checks dead before bought, so the first failing
    /// slot decides the result. EMPTY_TEAM is returned only when no slot is occupied.
    /// </summary>
    private IgTeam_Logic.GoMissionTeamException CheckTeam()
    {
        bool flag = true;
        IgTeam_Logic.UnitModel[] array = this.unitModels;
        for (int i = 0; i < array.Length; i++)
        {
            IgTeam_Logic.UnitModel unitModel = array[i];
            if (unitModel.isActive)
            {
                flag = false;
                IgPlayerProfile.UnitInfo unitInfo = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(unitModel.unit.statId);
                if (unitInfo.isDead)
                {
                    return IgTeam_Logic.GoMissionTeamException.DEAD_TEAM;
                }
                if (!unitInfo.isbuy)
                {
                    return IgTeam_Logic.GoMissionTeamException.NO_BUY_TEAM;
                }
            }
        }
        if (flag)
        {
            return IgTeam_Logic.GoMissionTeamException.EMPTY_TEAM;
        }
        return IgTeam_Logic.GoMissionTeamException.ALL_RIGHT;
    }

    /// <summary>
    /// On failure the profile team is left as last saved; on success each slot's id, or an empty
    /// string, is written by slot index.
    /// </summary>
    private IgTeam_Logic.GoMissionTeamException TeamSave(bool shake)
    {
        IgTeam_Logic.GoMissionTeamException goMissionTeamException = this.CheckTeam();
        if (goMissionTeamException != IgTeam_Logic.GoMissionTeamException.ALL_RIGHT)
        {
            return goMissionTeamException;
        }
        for (int i = 0; i < this.unitModels.Length; i++)
        {
            if (this.unitModels[i].isActive)
            {
                IgSingletonClassic<IgPlayerProfile>.instance.team[i] = this.unitModels[i].unit.statId;
            }
            else
            {
                IgSingletonClassic<IgPlayerProfile>.instance.team[i] = string.Empty;
            }
        }
        if (shake)
        {
            // Picks one of the six orders of the three saved entries with equal chance: num
            // chooses the first entry, and num2 chooses whether the other two keep or swap order.
            // num 1, num2 1 gives team[1], team[0], team[2].
            int num = UnityEngine.Random.Range(0, 3);
            int num2 = UnityEngine.Random.Range(0, 2);
            string text = IgSingletonClassic<IgPlayerProfile>.instance.team[num];
            string text2 = IgSingletonClassic<IgPlayerProfile>.instance.team[(num + 1 + num2) % 3];
            string text3 = IgSingletonClassic<IgPlayerProfile>.instance.team[(num + 2 - num2) % 3];
            IgSingletonClassic<IgPlayerProfile>.instance.team[0] = text;
            IgSingletonClassic<IgPlayerProfile>.instance.team[1] = text2;
            IgSingletonClassic<IgPlayerProfile>.instance.team[2] = text3;
        }
        // Only marks the profile modified; HideTeam is where Save is called.
        IgSingletonClassic<IgPlayerProfile>.instance.Modified();
        return goMissionTeamException;
    }

    private void OnGOClick()
    {
        List<string> list;
        List<GameObject> list2;
        // In tutorial-pack missions, a team lacking any required unit shows the fail guide with
        // the missing icons' borders and the required ids, and nothing is saved.
        if (IgMissionLoader.ParametersExists && IgMissionLoader.Parameters.mission != null && IgMissionLoader.Parameters.mission.pack.ident == IgDatabase.MissionPack.Ident.TUTOR && !this.ComandComplete(IgMissionLoader.Parameters.mission, out list, out list2))
        {
            IgGuideDialog.ShowTeamFail(list2.ToArray(), list.ToArray());
        }
        else
        {
            // Saves with the random shuffle; any validation failure ends here silently, since the
            // message panel already shows it.
            IgTeam_Logic.GoMissionTeamException goMissionTeamException = this.TeamSave(true);
            if (goMissionTeamException == IgTeam_Logic.GoMissionTeamException.ALL_RIGHT)
            {
                IgStatistics.EventEnd("GUI Team");
                // Clears the back action and the click handler and disables the button so the
                // mission cannot be loaded twice.
                this.backFromTeam = null;
                this.goButton.Clicked = null;
                this.goButton.Control.controlIsEnabled = false;
                if (IgMissionLoader.ParametersExists)
                {
                    IgMissionLoader.Parameters.team = IgSingletonClassic<IgPlayerProfile>.instance.teamDesc;
                    IgMissionLoader.LoadMissionWithDefaultParameters();
                }
                else
                {
                    // With no loader parameters, falls back to easy difficulty and the first
                    // mission of the MEX pack.
                    IgMissionParameters igMissionParameters = new IgMissionParameters();
                    igMissionParameters.difficulty = IgMissionDifficulty.EASY;
                    igMissionParameters.mission = IgSingletonClassic<IgDatabase>.i.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.MEX).missions[0];
                    igMissionParameters.team = IgSingletonClassic<IgPlayerProfile>.instance.teamDesc;
                    IgMissionLoader.LoadMission(igMissionParameters);
                }
            }
        }
    }

    /// <summary>
    /// Applies a menu change. INFO and SHOP show only the front unit and hide the GO and message
    /// panels. NONE rebuilds all slots, replaces unbought previews, updates controls and starts
    /// easing the front unit back. curr false leaves the front slot out of the rebuild.
    /// </summary>
    private void ChangeMenuState(IgInfoArc.GUImenu state, bool curr)
    {
        this.iconList.RevertAllDragIconsToBasePosition();
        this.ChangeArcs(false);
        if (state != IgInfoArc.GUImenu.NONE)
        {
            for (int i = 1; i < this.slideHereElements.Length; i++)
            {
                this.slideHereElements[i].CurrentState = IgSlideHereElement.State.DISABLED;
            }
            // Side elements are disabled, and only the front element keeps its hidden-active state
            // for the spin drag.
            this.slideHereElements[0].CurrentState = IgSlideHereElement.State.HIDE_ACTIVE;
            for (int j = 0; j < this.unitModels.Length; j++)
            {
                if (j != this.currentCharModel)
                {
                    // Passing isActive hides the other slots without emptying them, so returning
                    // to NONE can restore them.
                    this.unitModels[j].HideUnit(this.unitModels[j].isActive);
                }
                else if (this.unitModels[j].hidden && this.wasGettedTeam)
                {
                    this.unitModels[j].SetUnit(this.unitModels[j].unit.statId, this);
                }
            }
            this.SetIconsDraggable();
            this.goPanel.Dismiss();
            this.messagePanel.Dismiss();
            if (this.prevState == IgInfoArc.GUImenu.NONE)
            {
                IgStatistics.EventEnd("GUI Team");
            }
        }
        else
        {
            for (int k = 0; k < this.unitModels.Length; k++)
            {
                if (k != this.currentCharModel || curr)
                {
                    if (this.unitModels[k].isActive && this.wasGettedTeam)
                    {
                        this.unitModels[k].SetUnit(this.unitModels[k].unit.statId, this);
                    }
                }
            }
            // Checks every slot against the profile, including empty ones whose statId remains. An
            // unknown id empties the slot. An unbought one falls back to oldId when that unit is
            // bought and not in another slot; otherwise the slot is emptied.
            for (int l = 0; l < this.unitModels.Length; l++)
            {
                IgPlayerProfile.UnitInfo unitInfo = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(this.unitModels[l].unit.statId);
                if (unitInfo == null)
                {
                    this.unitModels[l].HideUnit(false);
                    if (l == this.currentCharModel)
                    {
                        this.HideInfoArc();
                    }
                }
                else if (!unitInfo.isbuy)
                {
                    if (string.IsNullOrEmpty(this.unitModels[l].oldId))
                    {
                        this.unitModels[l].HideUnit(false);
                        if (l == this.currentCharModel)
                        {
                            this.HideInfoArc();
                        }
                    }
                    else
                    {
                        unitInfo = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(this.unitModels[l].oldId);
                        if (unitInfo == null || !unitInfo.isbuy)
                        {
                            this.unitModels[l].HideUnit(false);
                            if (l == this.currentCharModel)
                            {
                                this.HideInfoArc();
                            }
                        }
                        else
                        {
                            // Restoring oldId is skipped when that unit already sits in another
                            // slot, so no unit appears twice.
                            int num = this.IsVisibleUnit(this.unitModels[l].oldId);
                            if (num == -1)
                            {
                                this.iconList.SetTapIcon(this.unitModels[l].oldId);
                                this.unitModels[l].SetUnit(this.unitModels[l].oldId, this);
                            }
                            else
                            {
                                this.unitModels[l].HideUnit(false);
                                if (l == this.currentCharModel)
                                {
                                    this.HideInfoArc();
                                }
                            }
                        }
                    }
                }
            }
            this.SetSlideHere(this.currentCharModel);
            this.SetIconsDraggable();
            this.UpdateMessagePanel();
            // Eases the front unit back to its rest rotation after free spinning in info or shop.
            this.StartRotateEasingToEnd();
            this.goPanel.BringIn();
            IgStatistics.EventBgn("GUI Team");
        }
        this.prevState = state;
        // Only the three states shown have labels; any other state leaves value empty and every
        // label named after a state is dismissed.
        string value = string.Empty;
        switch (state)
        {
            case IgInfoArc.GUImenu.NONE:
                value = "GUI_TEAM";
                break;
            case IgInfoArc.GUImenu.INFO:
                value = "GUI_INFO";
                break;
            case IgInfoArc.GUImenu.SHOP:
                value = "GUI_SHOP";
                break;
        }
        for (int m = 0; m < this.statelabels.Length; m++)
        {
            if (this.statelabels[m].gameObject.name == value)
            {
                this.statelabels[m].BringIn();
            }
            else
            {
                this.statelabels[m].Dismiss();
            }
        }
        this.SelectCurrentUnit();
    }

    /// <summary>
    /// Shows the reason text and disables GO whenever CheckTeam fails; on success the panel hides
    /// and GO returns to normal.
    /// </summary>
    private void UpdateMessagePanel()
    {
        IgTeam_Logic.GoMissionTeamException goMissionTeamException = this.CheckTeam();
        if (goMissionTeamException != IgTeam_Logic.GoMissionTeamException.ALL_RIGHT)
        {
            this.messageText.Text = IgSingletonClassic<IgLocalization>.instance.GetString(IgTeam_Logic.GetGoMissionTag(goMissionTeamException));
            this.goButton.BState = UIButton.CONTROL_STATE.DISABLED;
            this.messagePanel.BringIn();
        }
        else
        {
            this.messagePanel.Dismiss();
            this.goButton.BState = UIButton.CONTROL_STATE.NORMAL;
        }
    }

    /// <summary>
    /// Builds the localization key from the enum name: DEAD_TEAM becomes "GOMISS_EXC_DEAD_TEAM".
    /// </summary>
    private static IgLocalizationTag GetGoMissionTag(IgTeam_Logic.GoMissionTeamException exc)
    {
        return new IgLocalizationTag("GOMISS_EXC_" + exc.ToString().ToUpper());
    }

    /// <summary>
    /// Yields each of the three failure tags paired with messageText, the component that shows
    /// them; ALL_RIGHT has no text.
    /// </summary>
    [LocalizationTag]
    private IEnumerator LocalizationTags()
    {
        yield return new IgLocalizationTagInfo(IgTeam_Logic.GetGoMissionTag(IgTeam_Logic.GoMissionTeamException.DEAD_TEAM), new Component[]
        {
            this.messageText
        });
        yield return new IgLocalizationTagInfo(IgTeam_Logic.GetGoMissionTag(IgTeam_Logic.GoMissionTeamException.EMPTY_TEAM), new Component[]
        {
            this.messageText
        });
        yield return new IgLocalizationTagInfo(IgTeam_Logic.GetGoMissionTag(IgTeam_Logic.GoMissionTeamException.NO_BUY_TEAM), new Component[]
        {
            this.messageText
        });
        yield break;
    }

    /// <summary>
    /// Closes the screen: saves the edited team (if valid) and writes the profile, then hides
    /// models without emptying slots. The icon list's exit is chosen by the challenge panel state.
    /// </summary>
    public void HideTeam()
    {
        if (!this.wasStarted)
        {
            this.Start(false);
        }
        // Runs only while shown, so a second call does not save or end statistics twice.
        if (!this.isShow)
        {
            return;
        }
        IgStatistics.EventEnd("GUI Team");
        this.isShow = false;
        this.iconList.RevertAllDragIconsToBasePosition();
        this.TeamSave(false);
        IgSingletonClassic<IgPlayerProfile>.instance.Save();
        BrideRiaEvent.RmHandler(new Action<BrideRiaEvent>(this.OnGameEvent));
        for (int i = 0; i < this.unitModels.Length; i++)
        {
            this.unitModels[i].HideUnit(this.unitModels[i].isActive);
        }
        this.infoArc.StandartHide();
        // When the challenge panel is showing, the icon list's outer panel goes away at once while
        // its rotate panel stays in, instead of the animated dismissal.
        if (IgSingletonMonoBehaviour<IgChallengePanel>.isInstantiated && IgSingletonMonoBehaviour<IgChallengePanel>.instance.CurrentState == IgChallengePanel.StateOther.SHOW)
        {
            this.iconList.rotatePanel.BringInImmediate();
            this.iconList.parentPanel.DismissImmediate();
        }
        else
        {
            this.iconList.parentPanel.Dismiss();
        }
        this.messagePanel.Dismiss();
        for (int j = 0; j < this.statelabels.Length; j++)
        {
            this.statelabels[j].Dismiss();
        }
        this.HideArcs(false);
        for (int k = 0; k < this.slideHereElements.Length; k++)
        {
            this.slideHereElements[k].CurrentState = IgSlideHereElement.State.DISABLED;
        }
        this.charCam.enabled = false;
    }

    private void UpdateTeamModificators()
    {
        this.iconList.UpdateModificator();
    }

    /// <summary>
    /// Animated switch of the icon panels when the challenge panel is toggled; ChallengeClickOver
    /// does the same without animation and also dismisses the outer panel.
    /// </summary>
    public void ChallengeClick()
    {
        this.iconList.RevertAllDragIconsToBasePosition();
        switch (IgSingletonMonoBehaviour<IgChallengePanel>.instance.CurrentState)
        {
            case IgChallengePanel.StateOther.HIDE:
                this.iconList.parentPanel.BringInImmediate();
                this.iconList.rotatePanel.BringIn();
                break;
            case IgChallengePanel.StateOther.SHOW:
                this.iconList.rotatePanel.Dismiss();
                break;
        }
    }

    private void ChallengeClickOver()
    {
        this.iconList.RevertAllDragIconsToBasePosition();
        switch (IgSingletonMonoBehaviour<IgChallengePanel>.instance.CurrentState)
        {
            case IgChallengePanel.StateOther.HIDE:
                this.iconList.parentPanel.BringInImmediate();
                this.iconList.rotatePanel.BringInImmediate();
                break;
            case IgChallengePanel.StateOther.SHOW:
                this.iconList.rotatePanel.DismissImmediate();
                this.iconList.parentPanel.DismissImmediate();
                break;
        }
    }

    public bool IsUnitEasing()
    {
        return this.isEasing;
    }

    /// <summary>
    /// Starts a lerp of the front unit from its current rotation to the rest pose Euler(0, 90,
    /// 270); an empty front slot is snapped instead.
    /// </summary>
    private void StartRotateEasingToEnd()
    {
        if (!this.unitModels[this.currentCharModel].isActive)
        {
            this.unitModels[this.currentCharModel].unit.transform.localRotation = Quaternion.Euler(new Vector3(0f, 90f, 270f));
            this.isUnitRotate = false;
            return;
        }
        this.startEasingRotation = this.unitModels[this.currentCharModel].unit.transform.localRotation;
        this.endEasingRotation = Quaternion.Euler(new Vector3(0f, 90f, 270f));
        this.nowEasingTime = 0f;
        this.useAutoRotation = false;
        this.isEasing = true;
        this.isUnitRotate = true;
    }

    /// <summary>
    /// Starts the inertia turn after a release. This component's own transform is used as scratch
    /// to compute the target, so its world rotation is left at that target. In team mode, or with
    /// an empty front slot, the unit snaps to rest instead.
    /// </summary>
    private void StartRotateEasing(float d)
    {
        if (!this.unitModels[this.currentCharModel].isActive || this.IsTeam())
        {
            this.unitModels[this.currentCharModel].unit.transform.localRotation = Quaternion.Euler(new Vector3(0f, 90f, 270f));
            this.isUnitRotate = false;
            return;
        }
        this.startEasingRotation = this.unitModels[this.currentCharModel].unit.transform.localRotation;
        base.gameObject.transform.rotation = this.startEasingRotation;
        base.gameObject.transform.RotateAround(-Vector3.back, -this.rotateDeltaEasingAngle * d);
        this.endEasingRotation = base.gameObject.transform.rotation;
        this.nowEasingTime = 0f;
        this.useAutoRotation = false;
        this.isEasing = true;
        this.isUnitRotate = true;
    }

    /// <summary>
    /// Advances the active easing by IgUtils.RealTimeStep() and lerps by nowEasingTime /
    /// rotateCenterUnitEasing; at or past the duration it sets the end rotation exactly and clears
    /// the flags.
    /// </summary>
    private void LateUpdate()
    {
        if (!this.isEasing)
        {
            return;
        }
        // The front slot can be emptied mid-easing; the model then snaps to rest and easing stops.
        if (!this.unitModels[this.currentCharModel].isActive)
        {
            this.unitModels[this.currentCharModel].unit.transform.localRotation = Quaternion.Euler(new Vector3(0f, 90f, 270f));
            this.isEasing = false;
            this.isUnitRotate = false;
            return;
        }
        this.nowEasingTime += IgUtils.RealTimeStep();
        if (this.nowEasingTime >= this.rotateCenterUnitEasing)
        {
            this.unitModels[this.currentCharModel].unit.transform.localRotation = this.endEasingRotation;
            this.isEasing = false;
            this.isUnitRotate = false;
        }
        else
        {
            this.unitModels[this.currentCharModel].unit.transform.localRotation = Quaternion.Lerp(this.startEasingRotation, this.endEasingRotation, this.nowEasingTime / this.rotateCenterUnitEasing);
        }
    }

    /// <summary>
    /// Spins the front unit only in info/shop mode, with no carousel rotation running and an
    /// occupied front slot.
    /// </summary>
    private void CenterUnitRotateDrag(ref POINTER_INFO ptr)
    {
        if (this.IsTeam() || this.carousel.IsRotating || !this.unitModels[this.currentCharModel].isActive)
        {
            return;
        }
        POINTER_INFO.INPUT_EVENT evt = ptr.evt;
        switch (evt)
        {
            case POINTER_INFO.INPUT_EVENT.DRAG:
                this.isUnitRotate = true;
                // A DRAG event that interrupts an easing stops it and clears useAutoRotation; any
                // later DRAG event with no easing running sets it again.
                if (this.isEasing)
                {
                    this.isEasing = false;
                    this.useAutoRotation = false;
                }
                else
                {
                    this.useAutoRotation = true;
                }
                this.rotateCourse = ((ptr.inputDelta.x <= 0f) ? -1 : 1);
                if (Mathf.Abs(ptr.inputDelta.x) > 1f)
                {
                    this.oldDelta = ptr.inputDelta;
                }
                else
                {
                    this.oldDelta = Vector3.zero;
                }
                this.unitModels[this.currentCharModel].unit.transform.RotateAroundLocal(-Vector3.back, this.rotateCourse * this.rotateDeltaAngle);
                break;
            case POINTER_INFO.INPUT_EVENT.RELEASE:
            case POINTER_INFO.INPUT_EVENT.RELEASE_OFF:
                // A release after a free drag starts inertia from the last stored drag x;
                // otherwise isUnitRotate is cleared here, while an inertia turn leaves it for
                // LateUpdate to clear.
                if (this.useAutoRotation && !this.isEasing)
                {
                    this.StartRotateEasing(5f * this.oldDelta.x);
                }
                if (!this.useAutoRotation)
                {
                    this.isUnitRotate = false;
                }
                break;
        }
    }

    /// <summary>
    /// True while a back action is set; OnGOClick clears it when a mission starts loading.
    /// </summary>
    public bool isIdle
    {
        get
        {
            return this.backFromTeam != null;
        }
    }

    /// <summary>
    /// Makes the next ShowTeam reload the team from the new profile.
    /// </summary>
    public void OnChangeProfile()
    {
        this.wasGettedTeam = false;
    }

    public void OnGameEvent(BrideRiaEvent evnt)
    {
        // A resurrected unit may change from its dead model back to the live one, so models,
        // modifiers, the GO message (team mode only) and the info arc are refreshed.
        if (evnt is BrideRiaEvent.UnitResurrected)
        {
            this.UpdateTeamModificators();
            IgTeam_Logic.UnitModel[] array = this.unitModels;
            for (int i = 0; i < array.Length; i++)
            {
                IgTeam_Logic.UnitModel unitModel = array[i];
                unitModel.UpdateModel(this);
            }
            if (this.infoArc.CurrentState == IgInfoArc.GUImenu.NONE)
            {
                this.UpdateMessagePanel();
            }
            this.ShowInfoArc();
        }
    }

    public void OnDestroy()
    {
        BrideRiaEvent.RmHandler(new Action<BrideRiaEvent>(this.OnGameEvent));
    }

    /// <summary>
    /// Compares the occupied slots with the mission's required ids. objs gets the icon borders of
    /// required units not placed, and the result is true when none are missing. nonus is reset to
    /// the full required list before returning, so callers get every required id.
    /// </summary>
    private bool ComandComplete(IgDatabase.Mission mis, out List<string> nonus, out List<GameObject> objs)
    {
        nonus = new List<string>(mis.team);
        for (int i = 0; i < this.unitModels.Length; i++)
        {
            if (this.unitModels[i].isActive && IgUtils.ArrayContains<string>(mis.team, this.unitModels[i].unit.statId))
            {
                // Removes a single occurrence per placed unit.
                nonus.Remove(this.unitModels[i].unit.statId);
            }
        }
        objs = new List<GameObject>();
        for (int j = 0; j < this.iconList.teamIconButtons.Length; j++)
        {
            if (nonus.Contains(this.iconList.teamIconButtons[j].stringId))
            {
                objs.Add(this.iconList.teamIconButtons[j].border.gameObject);
            }
        }
        bool result = nonus.Count == 0;
        nonus = new List<string>(mis.team);
        return result;
    }

    /// <summary>
    /// Until the carousel hint is recorded, shows the carousel guide pointing at the three starter
    /// units' icons, with RotateCarouselToUnit as its rotate callback; afterwards it shows the
    /// new-unit dialog instead.
    /// </summary>
    private void DialogCarousel()
    {
        if (!IgSingletonClassic<IgPlayerProfile>.instance.GetHint(IgPlayerProfile.TutorialHint.TEAM_CAROUSEL))
        {
            GameObject[] array = null;
            string[] array2 = new string[]
            {
                "CHA_Grenade_1",
                "CHA_Assault_1",
                "CHA_Sniper_1"
            };
            for (int i = 0; i < this.iconList.teamIconButtons.Length; i++)
            {
                if (IgUtils.ArrayContains<string>(array2, this.iconList.teamIconButtons[i].stringId))
                {
                    IgUtils.ArrayAppend<GameObject>(ref array, this.iconList.teamIconButtons[i].border.gameObject);
                }
            }
            IgGuideDialog.ShowCarouselAbout(array, new IgGuideDialog.RotateCarouselTo(this.RotateCarouselToUnit));
        }
        else
        {
            this.CheckNewUnits();
        }
    }

    /// <summary>
    /// Rotates to the active slot holding charId and returns the carousel's rotation_time so the
    /// caller can wait; returns 0 when the unit is not placed or is already in front.
    /// </summary>
    private float RotateCarouselToUnit(string charId)
    {
        int charModel = -1;
        for (int i = 0; i < this.unitModels.Length; i++)
        {
            if (this.unitModels[i].isActive && this.unitModels[i].unit.statId == charId)
            {
                charModel = i;
                break;
            }
        }
        if (charModel == -1 || charModel == this.currentCharModel)
        {
            return 0f;
        }
        this.carousel.onBegin += new Action(this.HideInfoArc);
        // Unlike the click and drop paths, the front index changes only when rotation ends, so
        // HideInfoArc at the start still uses the old slot.
        this.carousel.onEnd += delegate
        {
            this.currentCharModel = charModel;
            this.iconList.SetTapIcon(this.unitModels[this.currentCharModel].unit.statId);
            this.SetIconsDraggable();
            this.ShowInfoArc();
        };
        // Same direction rule as ClickToUnitPlace: the slot one ahead of the front rotates left,
        // any other rotates right.
        if ((6 + charModel - 1 - this.currentCharModel) % 3 == 0)
        {
            this.carousel.RotateLeft();
        }
        else
        {
            this.carousel.RotateRight();
        }
        this.iconList.RevertAllDragIconsToBasePosition();
        return this.carousel.rotation_time;
    }

    /// <summary>
    /// Collects indices of icons the profile flags as new, marks them as seen at once, and shows
    /// one dialog for all of them; nothing is shown when none are new.
    /// </summary>
    private void CheckNewUnits()
    {
        IgTeamIconList.TeamIconButton[] teamIconButtons = this.iconList.teamIconButtons;
        if (teamIconButtons == null || teamIconButtons.Length == 0)
        {
            return;
        }
        int[] array = null;
        for (int i = 0; i < teamIconButtons.Length; i++)
        {
            if (IgSingletonClassic<IgPlayerProfile>.instance.UnitIsNew(teamIconButtons[i].stringId))
            {
                IgUtils.ArrayAppend<int>(ref array, i);
                IgSingletonClassic<IgPlayerProfile>.instance.ToOldUnit(teamIconButtons[i].stringId);
            }
        }
        if (array == null)
        {
            return;
        }
        IgGuideDialog.ShowNewCharacterDialog(this.iconList.scrollList, this.iconList.teamIconButtons, array);
    }

    public void StoreState()
    {
        this.infoArc.StoreState();
    }

    /// <summary>
    /// One carousel slot wrapping an IgUnit. isActive means occupied, hidden means its body is off,
    /// and oldId keeps the unit replaced by the last SetUnit so an unbought preview can be undone.
    /// </summary>
    [Serializable]
    public class UnitModel
    {
        public IgUnit unit;

        private GameObject dead_unit;

        [HideInInspector]
        public bool isActive;

        [HideInInspector]
        public string oldId = string.Empty;

        public bool hidden
        {
            get;
            private set;
        }

        /// <summary>
        /// Hides the slot's visuals. act says whether the slot stays occupied; emptying it also
        /// forgets oldId, so no revert target survives.
        /// </summary>
        public void HideUnit(bool act)
        {
            this.isActive = act;
            if (!this.isActive)
            {
                this.oldId = string.Empty;
            }
            if (this.unit.body != null)
            {
                Util.SetActiveRecursivelySafe(this.unit.body, false);
            }
            UnityEngine.Object.DestroyObject(this.dead_unit);
            this.dead_unit = null;
            this.hidden = true;
        }

        /// <summary>
        /// Loads id into the slot. When an occupied slot changes unit, the previous id goes into
        /// oldId and its ammunition is restored through the info arc before the new description is
        /// applied. The description is a clone of the profile's, and ammunition is re-applied.
        /// </summary>
        public void SetUnit(string id, IgTeam_Logic logic)
        {
            if (this.isActive)
            {
                if (id != this.unit.statId)
                {
                    this.oldId = this.unit.statId;
                    logic.infoArc.RestoreUnitAmmunition(this.unit, true);
                }
            }
            else
            {
                this.oldId = string.Empty;
            }
            this.hidden = false;
            this.isActive = true;
            // Existing ammunition is removed only when parms exist.
            if (this.unit.parms != null)
            {
                this.unit.RemoveAmmunition();
            }
            this.unit.SetDesc(IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(id).desc.Clone());
            this.unit.UpdateParams();
            this.unit.OnDefaultStart();
            this.unit.ApplyAmmunition();
            this.SetupModel(logic);
        }

        /// <summary>
        /// Refreshes the live-or-dead look only for slots that are occupied and visible.
        /// </summary>
        public void UpdateModel(IgTeam_Logic logic)
        {
            if (!this.isActive || this.hidden)
            {
                return;
            }
            this.SetupModel(logic);
        }

        /// <summary>
        /// A living unit gets its components initialised and loses any dead model. A dead unit has
        /// its body hidden; its dead model is rebuilt when none exists or when oldId differs from
        /// statId, otherwise kept.
        /// </summary>
        private void SetupModel(IgTeam_Logic logic)
        {
            if (!IgSingletonClassic<IgPlayerProfile>.i.IsUnitDead(this.unit.statId))
            {
                this.unit.InitComponents();
                UnityEngine.Object.DestroyObject(this.dead_unit);
                this.dead_unit = null;
                return;
            }
            if (this.unit.body != null)
            {
                Util.SetActiveRecursivelySafe(this.unit.body, false);
            }
            if (this.dead_unit == null || this.oldId != this.unit.statId)
            {
                UnityEngine.Object.DestroyObject(this.dead_unit);
                this.dead_unit = IgUnitResources.CreateDeadModel(this.unit, this.unit.gameObject.layer, logic.replaceUnitsShader, logic.deadUnitsShader);
            }
        }
    }

    /// <summary>
    /// Validation results; ALL_RIGHT is the only success value, and each other name forms a
    /// localization key in GetGoMissionTag.
    /// </summary>
    public enum GoMissionTeamException
    {
        EMPTY_TEAM,
        DEAD_TEAM,
        NO_BUY_TEAM,
        ALL_RIGHT
    }
}
