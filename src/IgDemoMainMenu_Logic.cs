/*
 * Drives the main menu: it picks one scene of 3D characters and one panel theme by weighted random
 * choice tied to the current mission pack, shows the title, buttons and characters, and keeps the
 * characters playing special idle animations. Start wires the buttons and makes that choice, and
 * Show calls it first if it has not run. Clicks and character taps act only while currentState is
 * MAIN. Opening options, achievements, credits or the guide moves the state away from MAIN and
 * hides the menu until the submenu's callback runs ShowLocal or Show. unitPlaceElement is the
 * shared index of the chosen scene used by nearly every method.
 */
#define ENABLE_LOG

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class IgDemoMainMenu_Logic : MonoBehaviour
{
    /// <summary>
    /// MAIN is the only state in which the buttons and character taps respond; OPTIONS,
    /// ACHIEVEMENTS and CREDITS tell ReturnToMainState which submenu to close.
    /// </summary>
    enum State { HIDE, MAIN, OPTIONS, ACHIEVEMENTS, CREDITS, GUIDE }
    State currentState;

    public UIPanel title;
    public UIPanel[] buttonsAll;
    public UIPanel[] buttonsSteam;
    public IgGUIInputHelper playbtn;
    public IgGUIInputHelper options;
    public IgGUIInputHelper creditsBtn;
    public IgGUIInputHelper achcenter;
    public IgGUIInputHelper guide;
    public IgGUIInputHelper exitButton;

    public SpriteText buildConfidential;
    public SpriteText buildVersion;


    public IgPlacement[] linksPlacements;

    /// <summary>
    /// Every button show or hide in this class goes through this property, so buttonsAll is never
    /// read here.
    /// </summary>
    UIPanel[] buttons { get { return buttonsSteam; } }


    /// <summary>
    /// Set to true once the buttons are up (ShowButtons, the repeat path of Show, or launching the
    /// tutorial) and cleared by Hide; read through isIdle.
    /// </summary>
    private bool idleMode;
    /// <summary>
    /// While false, the next Show plays the delayed intro and the idle coroutine starts with the
    /// configured first unit; PlaySpecialIdle sets it to true after that first pick.
    /// </summary>
    [HideInInspector]
    public bool wasfirst = false;

    /// <summary>
    /// Guards Start against running twice, since Show calls it directly if Unity has not yet done
    /// so.
    /// </summary>
    private bool wasStarted = false;

    /// <summary>
    /// Bounds in seconds of the random pause between two special idles in PlaySpecialIdle.
    /// </summary>
    public float specialIdlePauseMin = 5;
    public float specialIdlePauseMax = 10;

    /// <summary>
    /// Delays in seconds from Show to the title and the buttons appearing on the intro path;
    /// ShowMainAdvice also waits show_buttons_time + 2 seconds, 5.6 with these defaults.
    /// </summary>
    public float show_title_time = 3.2f;
    public float show_buttons_time = 3.6f;


    public delegate void OnClickPlayDelegate();
    public OnClickPlayDelegate OnClickPlay;

    public Camera CharMainCam;
    public bool MessageTest;

    public GameObject prefabAdviceMoney;
    IgMainMenuAdvice mainMenuAdvice;

    public GameObject debugMenuPrefab;

    /// <summary>
    /// True between choosing skip in the first tutorial prompt and the next tutorial choice;
    /// decides whether TuTutorialAction grants the special tutorial rewards.
    /// </summary>
    bool wasSpecialSkipAction;

    /// <summary>
    /// Index into unitPlaces chosen by GetUnitPlaceElement in Start; Show, Hide, the idle coroutine
    /// and tap handling all work on this one place.
    /// </summary>
    int unitPlaceElement;

    public UnitsPlace[] unitPlaces;

    public PlacePanels[] placePanels;

    /// <summary>
    /// Removed from the chosen theme's panels and animations while the MEX theme is picked and
    /// mission "mex3" is not complete.
    /// </summary>
    public GameObject mexFlamePanel;


    /// <summary>
    /// A group of characters shown together with the panels and animations of the current theme;
    /// panels and animations are private, so they come only from SetUnitPlaces at run time and stay
    /// null until then.
    /// </summary>
    [Serializable]
    public class UnitsPlace
    {
        private UIPanel[] panels;
        public void SetPanels(UIPanel[] ps)
        { panels = ps;}


        private Animation[] animations;
        public void SetAnimations(Animation[] anims)
        { animations = anims; }


        public IgUnit[] units;

        /// <summary>
        /// Index of the unit whose special idle plays first after an intro; values outside the
        /// units array fall back to a random pick. idleNumberFU is the idle number used for it.
        /// </summary>
        public int firstUnit = 0;

        public int idleNumberFU = 0;

        /// <summary>
        /// Weight of this place in the random choice of GetUnitPlaceElement.
        /// </summary>
        public int probability = 0;

        public IgDatabase.MissionPack.Ident packProp;

        /// <summary>
        /// A place is usable unless one of its units with "CHA" in statId has profile info that is
        /// not bought or is dead. Units with no profile info, or with other ids, never block it.
        /// </summary>
        public bool Enable
        {
            get
            {
                for (int i = 0; i < units.Length; i++)
                {
                    if(units[i] != null && !string.IsNullOrEmpty(units[i].statId))
                        if (units[i].statId.Contains("CHA"))
                        {
                            IgPlayerProfile.UnitInfo info = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(units[i].statId);
                            if (info == null) continue;
                            if (!info.isbuy || info.isDead)
                                return false;
                        }
                }
                return true;
            }
        }

        /// <summary>
        /// Kept in a field because Act is handed to a child walker that passes only the child
        /// object; every child gets this object's layer.
        /// </summary>
        GameObject layerobj;
        void Act(GameObject obj)
        {
            obj.layer = layerobj.layer;
        }
        /// <summary>
        /// For "CHA" units the profile's desc is applied and the unit is activated, initialised,
        /// registered with its animator's disableSpecialIdle and moved to the camera's layer,
        /// whenever CompareDesc returns true, the object is inactive or body is missing. Other
        /// units go through the same steps, without the desc, only while inactive.
        /// </summary>
        public void UpdateUnits(GameObject _layerobj)
        {
            layerobj = _layerobj;
            for (int i = 0; i < units.Length; i++)
            {
                if (units[i] != null && !string.IsNullOrEmpty(units[i].statId))
                {
                    if (units[i].statId.Contains("CHA"))
                    {
                        IgPlayerProfile.UnitInfo info = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(units[i].statId);
                        if (info == null) continue;
                        if (units[i].CompareDesc(info.desc) || !Util.IsActiveSafe(units[i].gameObject) || units[i].body == null)
                        {
                            units[i].SetDesc(info.desc);
                            Util.SetActiveSafe(units[i].gameObject, true);
                            units[i].InitComponents();
                            units[i].animator.disableSpecialIdle += this;
                            IgUtils.ForeachChildrenRecursively(units[i].gameObject, Act);
                        }
                    }
                    else
                        if (!Util.IsActiveSafe(units[i].gameObject))
                    {
                        units[i].InitComponents();
                        Util.SetActiveSafe(units[i].gameObject, true);
                        units[i].animator.disableSpecialIdle += this;
                        IgUtils.ForeachChildrenRecursively(units[i].gameObject, Act);
                    }
                }
            }
        }
        public void HideUnits()
        {
            for (int i = 0; i < units.Length; i++)
            {
                if (units[i] != null)
                {
                    Util.SetActiveRecursivelySafe(units[i].gameObject, false);
                }
            }
        }
        public void HidePanels(bool immediate)
        {
            IgGUIManager.SetStatePanels(panels, false, immediate);
        }
        public void ShowPanels(bool immediate)
        {
            IgGUIManager.SetStatePanels(panels, true, immediate);
        }
        public void PlayAnimations()
        {
            // Returns without action until SetUnitPlaces has handed this place any animations.
            if (animations == null || animations.Length == 0) return;
            for (int i = 0; i < animations.Length; i++)
            {
                if (animations[i] != null)
                    animations[i].Play();
            }
        }
    }

    [Serializable]
    public class PlacePanels
    {

        [Serializable]
        public class SpriteColor
        {
            public SpriteRoot sprite;
            public Color col;
            public void SetColor()
            { sprite.SetColor(col); }
        }

        [Serializable]
        public class LabelColor
        {
            public SpriteText label;
            public Color col;
            public void SetColor()
            { label.SetColor(col); }
        }


        public Color titleColorPanel;

        public UIPanel[] panels;
        public Animation[] animations;

        public IgDatabase.MissionPack.Ident packProp;

        public int probability = 0;

        public SpriteColor[] spriteColors;

        public LabelColor[] labelColors;

        /// <summary>
        /// Applies each configured sprite and label colour, skipping null entries.
        /// </summary>
        public void SetCollors()
        {
            if (spriteColors != null && spriteColors.Length > 0)
            {
                for (int i = 0; i < spriteColors.Length; i++)
                {
                    if (spriteColors[i] == null) continue;
                    spriteColors[i].SetColor();
                }
            }
            if (labelColors != null && labelColors.Length > 0)
            {
                for (int i = 0; i < labelColors.Length; i++)
                {
                    if (labelColors[i] == null) continue;
                    labelColors[i].SetColor();
                }
            }
        }
    }









    public bool isIdle
    { get { return idleMode; } }


    /// <summary>
    /// GetUnitPlaceElement must run before the loop, which compares against the index it sets. Only
    /// the chosen place gets its units activated; all others are hidden, and every place's panels
    /// are hidden immediately so Show can bring them in.
    /// </summary>
    public void Start()
    {
        if (wasStarted)
            return;
        wasStarted = true;

        currentState = State.HIDE;

        options.Clicked += OptionsClick;
        playbtn.Clicked += PlayClick;

        achcenter.Clicked += AchClick;

        creditsBtn.Clicked += OnCreditsClick;
        guide.Clicked += GuideClick;
        // The exit handler is run through Invoke with zero delay instead of being called inside
        // the click.
        exitButton.Clicked += () => { Invoke("OnExitClick", 0); };

        SetBuildVersion();

        // Taps that hit no UI element reach PlaySpecial, which makes the tapped character react.
        UIManager.instance.onMissUIHit += PlaySpecial;

        GetUnitPlaceElement();

        for (int i = 0; i < unitPlaces.Length; i++)
        {
            if (i == unitPlaceElement)
                unitPlaces[i].UpdateUnits(CharMainCam.gameObject);
            else
                unitPlaces[i].HideUnits();
            unitPlaces[i].HidePanels(true);
        }

        GameObject adv = Radical.AddChild(gameObject, prefabAdviceMoney.transform);
        mainMenuAdvice = IgGUIManager.GetComponent<IgMainMenuAdvice>(adv);

        wasfirst = false;
    }


    /// <summary>
    /// Unsubscribes only when a UIManager instance exists.
    /// </summary>
    void OnDestroy()
    {
        if (UIManager.IsInstantiated)
            UIManager.instance.onMissUIHit -= PlaySpecial;
    }


    /// <summary>
    /// On the intro path the title and buttons are hidden at once and brought in after
    /// show_title_time and show_buttons_time, so idleMode turns true only when ShowButtons runs.
    /// Otherwise everything is shown straight away. Credits and the guide also return through here,
    /// which restarts the idle coroutine and shows the place's panels again.
    /// </summary>
    public void Show()
    {
        if (!wasStarted)
            Start();

        currentState = State.MAIN;

        Util.SetActiveSafe(gameObject, true);

        // Equivalent to !wasfirst: takes the intro path until the idle coroutine has made its
        // first pick.
        if (!wasfirst == true)
        {
            title.DismissImmediate();
            IgGUIManager.SetStatePanels(buttons, false, true);

            Invoke("ShowTitle", show_title_time);
            Invoke("ShowButtons", show_buttons_time);

            unitPlaces[unitPlaceElement].UpdateUnits(CharMainCam.gameObject);
            unitPlaces[unitPlaceElement].ShowPanels(false);

            unitPlaces[unitPlaceElement].PlayAnimations();

            ShowMainAdvice();
        }
        else
        {
            idleMode = true;
            unitPlaces[unitPlaceElement].UpdateUnits(CharMainCam.gameObject);
            unitPlaces[unitPlaceElement].ShowPanels(false);
            ShowLocal();
        }

        CharMainCam.enabled = true;

        // The achievements and guide buttons are hidden, unclickable and locked until the first
        // tutorial is complete.
        bool achAvaliable = !AchBtnBlock;
        achcenter.transform.gameObject.SetRenderableRecursively(achAvaliable);
        achcenter.enableClick = achAvaliable;
        achcenter.Lock = !achAvaliable;

        guide.transform.gameObject.SetRenderableRecursively(achAvaliable);
        guide.enableClick = achAvaliable;
        guide.Lock = !achAvaliable;


        // Started by name so that Hide, GuideClick and OnCreditsClick can stop it with
        // StopCoroutine(string).
        StartCoroutine("PlaySpecialIdle");
    }

    public void Hide()
    {
        currentState = State.HIDE;

        StopCoroutine("PlaySpecialIdle");

        HideLocal();

        unitPlaces[unitPlaceElement].HidePanels(false);
        unitPlaces[unitPlaceElement].HideUnits();

        idleMode = false;
    }

    /// <summary>
    /// Hides only the camera, buttons, title and advice; unit panels and the idle coroutine are
    /// left to the caller. A pending StandartShow from ShowMainAdvice is cancelled when the advice
    /// is not yet visible.
    /// </summary>
    void HideLocal()
    {
        CharMainCam.enabled = false;

        IgGUIManager.SetStatePanels(buttons, false, false);
        title.Dismiss();

        if (mainMenuAdvice != null)
        {
            if (mainMenuAdvice.isShow)
                mainMenuAdvice.StandartHide();
            else
                mainMenuAdvice.CancelInvoke("StandartShow");
        }
    }

    /// <summary>
    /// Return callback of the options menu and achievement center; those never stopped the
    /// coroutine or hid the unit panels, so only the parts HideLocal removed are brought back.
    /// </summary>
    void ShowLocal()
    {
        currentState = State.MAIN;

        CharMainCam.enabled = true;

        IgGUIManager.SetStatePanels(buttons, true, false);
        title.BringIn();

        ShowMainAdvice();
    }

    /// <summary>
    /// When GetHint returns false, SetHint is called and no advice is scheduled on this call; when
    /// it returns true, the advice appears after show_buttons_time + 2 seconds.
    /// </summary>
    void ShowMainAdvice()
    {
        if (mainMenuAdvice != null && IgSingletonClassic<IgPlayerProfile>.instance.GetHint(IgPlayerProfile.TutorialHint.BLOCK_FIRST_ADVICE))
            mainMenuAdvice.Invoke("StandartShow", show_buttons_time + 2);
        else
            IgSingletonClassic<IgPlayerProfile>.instance.SetHint(IgPlayerProfile.TutorialHint.BLOCK_FIRST_ADVICE);
    }

    void ShowButtons()
    {
        IgGUIManager.SetStatePanels(buttons, true, false);
        idleMode = true;
    }
    void ShowTitle()
    {
        title.BringIn();
    }

    /// <summary>
    /// Finds the first FadeSpriteAlpha animation in By mode in the title's BringInForward
    /// transition and sets its target colour; animationTypes is indexed alongside animParams.
    /// Without such a transition or animation nothing changes.
    /// </summary>
    void SetTitleAlpha(Color C)
    {
        EZTransition tr = title.GetTransition(UIPanelManager.SHOW_MODE.BringInForward);
        if (tr == null)
            return;

        var anims = tr.animParams;
        if (anims == null || anims.Length == 0)
            return;

        EZAnimation.ANIM_TYPE[] animTypes = tr.animationTypes;

        for (int i = 0; i < anims.Length; ++i)
        {
            if (animTypes[i] != EZAnimation.ANIM_TYPE.FadeSpriteAlpha)
                continue;
            if (anims[i].mode != EZAnimation.ANIM_MODE.By)
                continue;
            anims[i].color2 = C;
            break;
        }
    }

    void GameCenterLogin()
    {
    }

    /// <summary>
    /// Show is added to the guide's mainMenu, so leaving the guide runs the full Show. The
    /// coroutine and unit panels are stopped and hidden here as well, unlike for options.
    /// </summary>
    void GuideClick()
    {
        if (currentState != State.MAIN)
            return;

        if (IgGuideTitle.isInstantiated)
        {
            IgGuideTitle.i.mainMenu += Show;
            currentState = State.GUIDE;

            StopCoroutine("PlaySpecialIdle");

            HideLocal();

            unitPlaces[unitPlaceElement].HidePanels(false);

            IgGuideTitle.i.StandartShow();
        }
    }

    

    /// <summary>
    /// Play goes straight to OnClickPlay once the tutorial pack is completed or its first mission
    /// has been played; otherwise the tutorial prompt opens after 0.2 seconds.
    /// </summary>
    void PlayClick()
    {
        if (currentState != State.MAIN)
            return;

        if (IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackGeneralCompleted(IgDatabase.MissionPack.Ident.TUTOR))
        {
            if (OnClickPlay != null)
                OnClickPlay();
        }
        else
        {
            IgDatabase.MissionPack pack = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.TUTOR);
            if (pack != null && pack.missions.Length >= 0 && IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPlayed(pack.missions[0].ident))
            {
                if (OnClickPlay != null)
                    OnClickPlay();
            }
            else
                Invoke("MBInvoking", 0.2f);
        }
    }

    void MBUTest()
    {
        IgSingletonMonoBehaviour<IgMessageBoxDialog>.instance.ShowInfoRegim(null, new string[] { "UPD_1_01" });
    }

    /// <summary>
    /// First tutorial prompt: start runs TuTutorialAction, skip runs RescipAction, which asks again
    /// before anything is skipped.
    /// </summary>
    void MBInvoking()
    {
        wasSpecialSkipAction = false;
        IgSingletonMonoBehaviour<IgMessageBoxDialog>.instance.DoNotDismissOnNo = true;
        IgSingletonMonoBehaviour<IgMessageBoxDialog>.instance.Show(IgLocTag.GUI_MSB_SCIPTUT_TEXT_1, new IgLocString(IgLocalizationTag.space),
                                                                            IgLocTag.GUI_MSB_START, IgLocTag.GUI_MSB_SKIP,
                                                                            TuTutorialAction, RescipAction, true, 2);
    }

    /// <summary>
    /// Second prompt with the same texts; here skip runs SkipTutorialAction, and the flag makes a
    /// later start count as started after a skip attempt.
    /// </summary>
    void RescipAction()
    {
        wasSpecialSkipAction = true;
        int colTimes = 4;
        IgSingletonMonoBehaviour<IgMessageBoxDialog>.instance.Show(IgLocTag.GUI_MSB_SCIPTUT_TEXT_1, new IgLocString(IgLocalizationTag.space),
                                                                    IgLocTag.GUI_MSB_START, IgLocTag.GUI_MSB_SKIP, TuTutorialAction, SkipTutorialAction, true, colTimes);
    }

    /// <summary>
    /// Starting at the first prompt sets both special reward hints to true; starting after a skip
    /// attempt sets them to false and clears the flag. The team is rebuilt from the first tutorial
    /// mission's three team slots in a new array of MAX_TEAM_SIZE before the mission loads.
    /// </summary>
    void TuTutorialAction()
    {
        IgStatistics.PlayTutorial(!wasSpecialSkipAction);
        if (!wasSpecialSkipAction)
        {
            IgSingletonClassic<IgPlayerProfile>.instance.SetHint(IgPlayerProfile.TutorialHint.SPECIAL_REWARD_TUTORIAL_A, true);
            IgSingletonClassic<IgPlayerProfile>.instance.SetHint(IgPlayerProfile.TutorialHint.SPECIAL_REWARD_TUTORIAL_B, true);
        }
        else
        {
            IgSingletonClassic<IgPlayerProfile>.instance.SetHint(IgPlayerProfile.TutorialHint.SPECIAL_REWARD_TUTORIAL_A, false);
            IgSingletonClassic<IgPlayerProfile>.instance.SetHint(IgPlayerProfile.TutorialHint.SPECIAL_REWARD_TUTORIAL_B, false);
            wasSpecialSkipAction = false;
        }



        IgDatabase.MissionPack pack = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.TUTOR);

        IgDatabase.Mission mission = pack.missions[0];

        IgMissionParameters param = new IgMissionParameters();
        param.mission = mission;
        IgSingletonClassic<IgPlayerProfile>.instance.team = new string[IgPlayerProfile.MAX_TEAM_SIZE];
        IgSingletonClassic<IgPlayerProfile>.instance.team[0] = param.mission.team_0;
        IgSingletonClassic<IgPlayerProfile>.instance.team[1] = param.mission.team_1;
        IgSingletonClassic<IgPlayerProfile>.instance.team[2] = param.mission.team_2;
        param.team = IgSingletonClassic<IgPlayerProfile>.instance.teamDesc;
        idleMode = true;

        IgMissionLoader.LoadMission(param);
    }

    /// <summary>
    /// Marks the tutorial skipped, sets the loader's parameters to the mission the profile gives
    /// after it, then runs the same play callback as the Play button.
    /// </summary>
    void SkipTutorialAction()
    {
        wasSpecialSkipAction = false;

        IgSingletonClassic<IgPlayerProfile>.instance.SkipTutorial(null);

        IgMissionLoader.Parameters = IgSingletonClassic<IgPlayerProfile>.instance.SkipTutorialNextMission();

        if (OnClickPlay != null)
            OnClickPlay();
    }

    /// <summary>
    /// The characters and idle coroutine keep running while options are open; PlaySpecial ignores
    /// taps because the state is no longer MAIN.
    /// </summary>
    void OptionsClick()
    {
        if (currentState != State.MAIN)
            return;

        if (IgOptionsMenu.isInstantiated)
        {
            currentState = State.OPTIONS;

            HideLocal();
            IgOptionsMenu.instance.onClose += ShowLocal;
            IgOptionsMenu.instance.ShowOptions();
        }
    }

    void AchClick()
    {
        if (currentState != State.MAIN)
            return;

        if (IgAchievementCenter.isInstantiated)
        {
            currentState = State.ACHIEVEMENTS;

            HideLocal();
            IgAchievementCenter.instance.onHide += ShowLocal;
            IgAchievementCenter.instance.ShowAchievementCenter();
        }
    }

    /// <summary>
    /// After the first pick with wasfirst false, a random unit other than the last one is chosen:
    /// Range(0, n-1) gives 0 to n-2, and values at or above the last index move up by one. With n =
    /// 4 and last index 1, draws 0, 1, 2 select 0, 2, 3. Range(0, 2) picks special idle 0 or 1.
    /// </summary>
    IEnumerator PlaySpecialIdle()
    {
        yield return new WaitForSeconds(0.001f);

        int index = 0;

        while (true)
        {
            int specialIdleNumber = 0;
            if (!wasfirst && unitPlaces[unitPlaceElement].firstUnit >= 0 && unitPlaces[unitPlaceElement].firstUnit < unitPlaces[unitPlaceElement].units.Length)
            {
                index = unitPlaces[unitPlaceElement].firstUnit;
                specialIdleNumber = unitPlaces[unitPlaceElement].idleNumberFU;
                wasfirst = true;
            }
            else
            {
                int newIndex = UnityEngine.Random.Range(0, unitPlaces[unitPlaceElement].units.Length - 1);
                if (newIndex >= index && unitPlaces[unitPlaceElement].units.Length > 1)
                    index = newIndex + 1;
                else
                    index = newIndex;
                specialIdleNumber = UnityEngine.Random.Range(0, 2);
            }
            unitPlaces[unitPlaceElement].units[index].animator.PlaySpecialIdle(specialIdleNumber);
            yield return new WaitForSeconds(UnityEngine.Random.Range(specialIdlePauseMin, specialIdlePauseMax));
        }
    }

    /// <summary>
    /// Acts only in MAIN and only for pointers from the character camera. The first unit whose body
    /// collider the ray hits ends the search, and only ally units react. CHA_Scout_2 draws 0 to 2:
    /// 0 and 1 play that special idle and 2 plays the SecondaryB attack; other allies call
    /// PlaySpecialIdle(-1).
    /// </summary>
    void PlaySpecial(POINTER_INFO ptr)
    {
        if (currentState != State.MAIN)
            return;


        if (CharMainCam != ptr.camera)
            return;

        for (int i = 0; i < unitPlaces[unitPlaceElement].units.Length; i++)
        {
            RaycastHit hit;
            if (unitPlaces[unitPlaceElement].units[i].body.collider.Raycast(ptr.ray, out hit, Mathf.Infinity))
            {
                IgUnit unit = unitPlaces[unitPlaceElement].units[i];
                if (IgDatabase.IsUnitAlly(unit.statId))
                {
                    // A unit already in a special idle ignores the tap.
                    if (unit.animator.IsPlayingSpecialIdle())
                        break;

                    switch (unit.statId)
                    {
                        case "CHA_Scout_2":
                            int idSpecIdle = UnityEngine.Random.Range(0, 3);
                            if (!unit.animator.IsPlayingSpecialIdle())
                            {
                                if (idSpecIdle < 2)
                                    unit.animator.PlaySpecialIdle(idSpecIdle);
                                else
                                    unit.animator.Attack(IgSkill.Type.SecondaryB);
                            }
                            break;
                        default:
                            unit.animator.PlaySpecialIdle(-1);
                            break;
                    }
                }
                break;
            }
        }
    }

    /// <summary>
    /// Destroys both build labels, so neither is shown.
    /// </summary>
    private void SetBuildVersion()
    {
        Destroy(buildVersion.gameObject);
        Destroy(buildConfidential.gameObject);
    }

    /// <summary>
    /// Like the guide: Show is registered as the credits close callback, and the coroutine and unit
    /// panels are stopped and hidden before the credits open.
    /// </summary>
    void OnCreditsClick()
    {
        if (currentState != State.MAIN)
            return;

        if (IgCredits.isInstantiated)
        {
            IgCredits.instance.HideCreditsCallBack += Show;
            currentState = State.CREDITS;

            StopCoroutine("PlaySpecialIdle");

            HideLocal();

            unitPlaces[unitPlaceElement].HidePanels(false);

            ShowCredits();
        }
    }

    void ShowCredits()
    {
        IgCredits.instance.ShowCredits();
    }

    /// <summary>
    /// On yes, the exit button's handlers are cleared and its clicks disabled so no further tap
    /// reopens the dialog, and the application quits after 0.4 seconds; no passes null.
    /// </summary>
    void OnExitClick()
    {
        IgSingletonMonoBehaviour<IgMessageBoxDialog>.instance.ShowYesNo(new IgLocString(IgLocTag.GUI_EXIT_TEXT), delegate
        {
            if (exitButton != null)
            {
                Debug.Log("exitButton.Clicked");
                exitButton.Clicked = null;
                exitButton.enableClick = false;
            }
            Invoke("ApplicationQuit", 0.4f);
        }, null);
    }

    void ApplicationQuit()
    {
        Application.Quit();
    }


    /// <summary>
    /// Eligible places are usable ones whose packProp equals the active pack, or MEX while the pack
    /// is TUTOR or NONE (&amp;&amp; binds before ||). If they weigh nothing, every usable place is
    /// eligible. num is drawn from 0 to total-1, and the first index where the weights subtracted
    /// so far bring it to 0 or below is chosen. With weights 30 and 70, draws 0 to 30 pick index 0
    /// and 31 to 99 pick index 1.
    /// </summary>
    void GetUnitPlaceElement()
    {
        IgDatabase.MissionPack.Ident activePack = GetNowPackIdent();
        bool allUnits = false;
        int maxProb = 0;
        for (int i = 0; i < unitPlaces.Length; i++)
        {
            if (unitPlaces[i].Enable)
            {
                if ((activePack == IgDatabase.MissionPack.Ident.TUTOR || activePack == IgDatabase.MissionPack.Ident.NONE) && unitPlaces[i].packProp == IgDatabase.MissionPack.Ident.MEX || activePack == unitPlaces[i].packProp)
                    maxProb += unitPlaces[i].probability;
            }
        }
        if (maxProb == 0)
        {
            for (int i = 0; i < unitPlaces.Length; i++)
            {
                if (unitPlaces[i].Enable)
                    maxProb += unitPlaces[i].probability;
            }
            allUnits = true;
        }

        int num = UnityEngine.Random.Range(0, maxProb);
        unitPlaceElement = 0;
        for (int i = 0; i < unitPlaces.Length; i++)
        {
            if (unitPlaces[i].Enable)
            {
                if (allUnits || ((activePack == IgDatabase.MissionPack.Ident.TUTOR || activePack == IgDatabase.MissionPack.Ident.NONE) && unitPlaces[i].packProp == IgDatabase.MissionPack.Ident.MEX || activePack == unitPlaces[i].packProp))
                    num -= unitPlaces[i].probability;
            }
            if (num <= 0)
            {
                unitPlaceElement = i;
                break;
            }

        }


        // Themes are chosen by the same pack rule and weighting, with no usability check; a total
        // of zero, or no hit in the loop, uses theme 0. unitPlaceElement is already set, so
        // SetUnitPlaces updates the chosen place.
        maxProb = 0;
        for (int i = 0; i < placePanels.Length; i++)
        {
            if ((activePack == IgDatabase.MissionPack.Ident.TUTOR || activePack == IgDatabase.MissionPack.Ident.NONE) && placePanels[i].packProp == IgDatabase.MissionPack.Ident.MEX || activePack == placePanels[i].packProp)
                maxProb += placePanels[i].probability;
        }
        if (maxProb == 0)
        {
            SetUnitPlaces(0);
            return;
        }

        num = UnityEngine.Random.Range(0, maxProb);
        for (int i = 0; i < placePanels.Length; i++)
        {
            if ((activePack == IgDatabase.MissionPack.Ident.TUTOR || activePack == IgDatabase.MissionPack.Ident.NONE) && placePanels[i].packProp == IgDatabase.MissionPack.Ident.MEX || activePack == placePanels[i].packProp)
                num -= placePanels[i].probability;
            if (num <= 0)
            {
                SetUnitPlaces(i);
                return;
            }

        }

        SetUnitPlaces(0);
    }

    public IgInvisibleControl debugControl;

    /// <summary>
    /// Arrays from the theme are passed through IgUtils.ArrayClone before removing the flame
    /// panel's entries, then assigned to the current unit place; the colours and the title fade
    /// colour come from the same theme.
    /// </summary>
    void SetUnitPlaces(int panelId)
    {
        PlacePanels panels = placePanels[panelId];

        Animation[] anms = IgUtils.ArrayClone(panels.animations);
        UIPanel[] pnls = IgUtils.ArrayClone(panels.panels);

        if (panels.packProp == IgDatabase.MissionPack.Ident.MEX && !IgSingletonClassic<IgPlayerProfile>.i.IsMissionComplete("mex3"))
        {
            IgUtils.ArrayRemoveIf(ref anms, i => i.gameObject == mexFlamePanel);
            IgUtils.ArrayRemoveIf(ref pnls, i => i.gameObject == mexFlamePanel);
        }

        unitPlaces[unitPlaceElement].SetAnimations(anms);
        unitPlaces[unitPlaceElement].SetPanels(pnls);

        panels.SetCollors();

        SetTitleAlpha(panels.titleColorPanel);
    }


    /// <summary>
    /// The pack of the mission in the loader's parameters comes first, then the pack of the
    /// profile's last mission, else NONE.
    /// </summary>
    IgDatabase.MissionPack.Ident GetNowPackIdent()
    {
        if (IgMissionLoader.ParametersExists && IgMissionLoader.Parameters.mission != null && IgMissionLoader.Parameters.mission.pack != null)
            return IgMissionLoader.Parameters.mission.pack.ident;
        else
        {
            IgDatabase.Mission mission = IgSingletonClassic<IgDatabase>.instance.GetMissionByIdentificator(IgSingletonClassic<IgPlayerProfile>.instance.lastMission);
            if (mission != null && mission.pack != null)
                return mission.pack.ident;
        }
        return IgDatabase.MissionPack.Ident.NONE;
    }

    /// <summary>
    /// Refreshes the current place's units and closes the open submenu; GUIDE, MAIN and HIDE close
    /// nothing, and currentState is not changed here.
    /// </summary>
    public void ReturnToMainState()
    {
        unitPlaces[unitPlaceElement].UpdateUnits(CharMainCam.gameObject);
        switch (currentState)
        {
            case State.OPTIONS:
                IgOptionsMenu.instance.HideOptions();
                break;
            case State.ACHIEVEMENTS:
                IgAchievementCenter.instance.HideAchievementCenter();
                break;
            case State.CREDITS:
                IgCredits.instance.HideCredits();
                break;
        }
    }

    /// <summary>
    /// True until the profile reports the first tutorial complete; Show uses it to lock the
    /// achievements and guide buttons.
    /// </summary>
    bool AchBtnBlock
    {
        get
        {
            return (!IgSingletonClassic<IgPlayerProfile>.i.IsFirstTutorialComplete());
        }
    }


    /// <summary>
    /// Shifts each link left by the exit button's Xalign minus half its width minus 10: Xalign 100
    /// and width 40 move every link by 70. The exit button is destroyed and the field set to null,
    /// which the check in OnExitClick handles.
    /// </summary>
    void HideExitButton()
    {
        float offset = exitButton.GetComponent<UIButton>().width / 2;
        IgPlacement pc = exitButton.GetComponent<IgPlacement>();
        float moveOffset = pc.Xalign - offset - 10;

        foreach (IgPlacement pcment in linksPlacements)
        {
            if (pcment != null)
                pcment.Xalign -= moveOffset;
        }
        Destroy(exitButton.gameObject);
        exitButton = null;
    }
}
