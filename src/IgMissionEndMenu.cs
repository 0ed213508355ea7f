/*
 * Runs the end-of-mission screen: it shows the victory or defeat panel, then optionally a winshot
 * panel, then counts loot, bonus, modifier and total money up in LateUpdate, then moves the new
 * chest into a slot or plays its loss, and finally shows challenge progress or closes. The stage
 * is held in animationPart: below 1 means a winshot is waiting, 1 is counting, 2 is counting done,
 * 3 is the chest moving, 4 is the chest done and 5 is progress shown. The counting steps chain
 * through the onEndCalculate callback, CalcLoot to CalcBonus to CalcModif to CalcAllMoney, and
 * CalcAllMoney schedules the chest animation. Continue, wired to the back button and the
 * background tap, finishes the current stage at once or moves to the next one.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class IgMissionEndMenu : MonoBehaviour
{
    /// <summary>
    /// Seconds one count-up lasts; LateUpdate feeds now_time divided by this into Interpolate as
    /// the progress fraction.
    /// </summary>
    public float time_to_calculate = 3;
    /// <summary>
    /// StartCalculate sets now_time to minus this value, so the number holds at its start value for
    /// this long, because Interpolate clamps negative progress to 0.
    /// </summary>
    public float delay_to_calculate = 0.5f;
    /// <summary>
    /// Wait after the first parent panel is brought in before CalcBullets begins the counting
    /// chain.
    /// </summary>
    public float delay_to_begin_calculate = 1.5f;
    /// <summary>
    /// Wait before ShowChestAnimation; ChestAnimDelay adds 0.6 s when a special reward is also
    /// shown.
    /// </summary>
    public float delay_to_move_chest = 1.0f;

    /// <summary>
    /// GetStateTag turns these names into title tags such as "GUI_ME_DEFEAT".
    /// </summary>
    public enum ProgressState { VICTORY, DEFEAT, SURRENDER }

    public UIPanel[] parentPanels;
    public UIPanel[] smallSizePanels;
    public IgSimpleSpriteResizer backsprite;
    public UIPanel backButtonPanel;
    public IgGUIInputHelper backButton;

    public SimpleSprite packIconLeft;
    public SimpleSprite packIconRight;

    public SimpleSprite chest0;
    public SimpleSprite chest1;
    public SimpleSprite chest2;
    public SimpleSprite newChest;

    public GameObject reward_place;
    public SimpleSprite reward_icon;
    public UIPanel reward_animation;

    public UIPanel moveChestAnimation;
    public UIPanel loseChestAnimation;
    public UIPanel victory_elements;
    public UIPanel defeat_elements;
    public UIPanel[] missionEndPanels;

    public UIPanel picscreen_elements;
    public UIPanel winshot_elements;

    public SpriteText allLoot;
    public SpriteText bonus;
    public SpriteText total;
    public SpriteText modif;

    public IgAutoSetupIcon modNotDead;
    public IgAutoSetupIcon modNotBlood;

    public SpriteText title;
    public SpriteText mission_name;

    public UIPanel shareButtonPanel;
    public IgGUIInputHelper shareButton;

    /// <summary>
    /// Guards Start, so ShowMissionEndMenu can call it early without subscribing the click handlers
    /// twice.
    /// </summary>
    bool wasStarted = false;
    /// <summary>
    /// Set in ShowMissionEndMenu; Continue only opens the progress page when this is true.
    /// </summary>
    bool wasChallengeComplite = false;

    /// <summary>
    /// Panel shown before the money count; while it is non-null and animationPart is below 1,
    /// counting starts only on Continue.
    /// </summary>
    UIPanel current_winshot;
    ProgressState state;
    BrideRia.Reward reward;

    /// <summary>
    /// Stage of the screen, -1 until something starts; each Calc and animation step checks it, so a
    /// stage skipped by Continue makes pending Invoke calls return early.
    /// </summary>
    int animationPart = -1;

    /// <summary>
    /// Clock of the running count-up; it is negative during the delay_to_calculate hold.
    /// </summary>
    float now_time = 0.0f;
    SpriteText calcText;
    /// <summary>
    /// Range of the field being counted; calc_start_total and calc_end_total give the range the
    /// total field moves over at the same time.
    /// </summary>
    int calc_start;
    int calc_end;
    int calc_start_total;
    int calc_end_total;
    bool isCalculate = false;
    string str_beg;
    string str_end;

    /// <summary>
    /// Runs once when the current count-up ends and usually starts the next one.
    /// </summary>
    Action onEndCalculate;

    public AudioSource SoundToCalculate;
    /// <summary>
    /// Last displayed value for which the tick sound played, so the sound only plays again when the
    /// shown number changes.
    /// </summary>
    int oldcalcl = -1;

    /// <summary>
    /// True while the first lost-chest hint dialog runs; Continue ignores presses from stage 3 on
    /// until it clears.
    /// </summary>
    bool BacketBlock = false;
    /// <summary>
    /// Chosen in Continue; when true the chest panel is shown without its transition.
    /// </summary>
    bool chestImmediate = false;

    public ChallengeBtn[] challBtns = new ChallengeBtn[0];

    /// <summary>
    /// Wraps one challenge button object; Initial must run before SetInfo or SetTap, because it
    /// finds the child parts by name.
    /// </summary>
    [Serializable]
    public class ChallengeBtn
    {
        public GameObject obj;

        IgGUIInputHelper btn;
        IgLocalized loc;
        SpriteText points;
        SimpleSprite icon;
        SimpleSprite diff;

        public ClickButtonDelegate del;

        string id;
        public string Id { get { return id; } }

        public void Initial()
        {
            // Takes the first input helper among all children, inactive ones included; the object
            // must have one, or indexing the empty array throws.
            btn = obj.GetComponentsInChildren<IgGUIInputHelper>(true)[0];
            btn.Clicked += delegate()
            {
                if (string.IsNullOrEmpty(id)) return;
                if (del == null) return;
                // A button in the "untap" state reports its id and a tapped one reports an empty
                // id, so pressing the selected button clears the selection in ClickFunction.
                del(ClickType.CHALLENGE, btn.State == "untap" ? id : string.Empty);
            };

            foreach (var c in obj.GetComponentsInChildren<SpriteText>(true))
            {
                // Only a child named "_points" is kept; if several share that name, the last one
                // found wins.
                if (c.gameObject.name == "_points") points = c;
            }
            loc = obj.GetComponentsInChildren<IgLocalized>(true)[0];

            
            foreach (var c in obj.GetComponentsInChildren<SimpleSprite>(true))
            {
                if (c.gameObject.name == "_progress_icon") icon = c;
                else if (c.gameObject.name == "_diff_icon") diff = c;
                else { }
            }
        }

        /// <summary>
        /// Fills the button from one challenge; a null or empty id blanks the text and hides every
        /// renderable under the button except its own renderer.
        /// </summary>
        public void SetInfo(string _id, int _p, bool _complete)
        {
            id = _id;

            // The tap is reset on each refill; ClickFunction sets it again afterwards.
            btn.Tap = false;
            if (!string.IsNullOrEmpty(id))
            {
                loc.Localize(IgChallengeInfo.IdToName(id));
                points.Text = _p.ToString();
                
                // The difficulty icon is keyed by the score, so a score of 20 looks up
                // "CHALLENGE_DIFF_20".
                var icon_d = IgIconsManager.instance.GetIcon("CHALLENGE_DIFF_" + _p.ToString());
                IgIconsTools.SetupIcon(diff, icon_d);
                
                IgIconDesc icon_;
                if (_complete) icon_ = IgIconsManager.instance.GetIcon("CHALLENGE_COMPLETE");else icon_ = IgIconsManager.instance.GetIcon("CHALLENGE_FAILD");
                
                IgIconsTools.SetupIcon(icon, icon_);
            }
            else
            {
                loc.LocalizeSpace();
                points.Text = string.Empty;

                btn.SetRenderableRecursively(false);
                // Turns the button's own renderer back on after the recursive hide above turned it
                // off.
                btn.renderer.enabled = true;
            }
        }
        public void SetTap(bool tap)
        {
            btn.Tap = tap;
        }
    }

    void Start()
    {
        if (wasStarted)
        {
            return;
        }

        wasStarted = true;

        shareButton.Clicked += OnShare;

        allLoot.Text = string.Empty;
        bonus.Text = string.Empty;
        modif.Text = string.Empty;
        total.Text = string.Empty;

        modNotBlood.SetupIcon("CHALLENGE_UNCOMPLETE");
        modNotDead.SetupIcon("CHALLENGE_UNCOMPLETE");

        IgGUIManager.SetStatePanels(parentPanels, false);
        IgGUIManager.SetStatePanels(smallSizePanels, false);

        defeat_elements.DismissImmediate();
        victory_elements.DismissImmediate();
        picscreen_elements.DismissImmediate();
        winshot_elements.DismissImmediate();
        shareButtonPanel.DismissImmediate();

        IgGUIManager.SetStatePanels(missionEndPanels, false);

        backButton.Clicked += Continue;

        for (int i = 0; i < challBtns.Length; ++i)
        {
            challBtns[i].Initial();
            challBtns[i].del = ClickFunction;
        }

        // The bar is created at runtime on this object; Hide and ShowProgressElements use it, so
        // Start must run before either of them.
        bar = gameObject.AddComponent<IgChallengeBarClass>();
        bar.SetBarElements(slider_new, slider_old, pointsCount, chalRewardIcon, chalRewardText);

        IgGUIManager.SetStatePanels(progressPanels, false);

        reward_place.SetRenderableRecursively(false);

        // Without BrideRia the screen shows itself as a victory after 1.5 s, and GetReward then
        // supplies sample reward values.
        if (!BrideRia.isInstantiated)
        {
            Invoke("TestShow", 1.5f);
        }
    }

    void TestShow()
    {
        ShowMissionEndMenu(ProgressState.VICTORY);
    }
    /// <summary>
    /// Maps the game result to a screen; any other game state shows nothing.
    /// </summary>
    public void OnBringIn()
    {
        if (BrideRia.isInstantiated)
        {
            switch (BrideRia.i.gameState)
            {
                case BrideRiaState.VICTORY:
                    ShowMissionEndMenu(ProgressState.VICTORY);
                    break;
                case BrideRiaState.DEFEAT:
                    ShowMissionEndMenu(ProgressState.DEFEAT);
                    break;
                case BrideRiaState.SURRENDER:
                    ShowMissionEndMenu(ProgressState.SURRENDER);
                    break;
                default:
                    break;
            }
        }
    }
    static IgLocalizationTag GetStateTag(ProgressState state)
    {
        return new IgLocalizationTag("GUI_ME_" + state.ToString());
    }
    /// <summary>
    /// Lists the localization tags this screen can use: the state title, then for a known mission
    /// its name and each current challenge's name and description, with unknown challenges dropped
    /// and the rest ordered by ascending score.
    /// </summary>
    [LocalizationTag]
    IEnumerator LocalizationTags()
    {
        IgDatabase.Mission mission = null;
        if (BrideRia.isInstantiated)
        {
            mission = BrideRia.i.missionParams.mission;
        }
        yield return GetStateTag(state);
        if (mission != null)
        {
            yield return mission.GetNameTag();
            var challengesInfo = new List<IgChallengeInfo>();
            foreach (var c in Array.ConvertAll(IgPlayerProfile.i.currentChallenges, IgChallengesManager.instance.GetChallengeInfo))
            {
                if (c != null) challengesInfo.Add(c);
            }
            challengesInfo.Sort(delegate(IgChallengeInfo a, IgChallengeInfo b)
                                {
                                    return a.score.CompareTo(b.score);
                                });
            foreach (var c in challengesInfo)
            {
                yield return c.name;
                yield return c.desc;
            }
        }
    }
    void ShowMissionEndMenu(ProgressState _state)
    {
        // Start must have run, because the panels, the bar and the button handlers it sets up are
        // used below.
        if (!wasStarted) Start();

        IgAudioManager.i.StopSfxSounds();
        state = _state;
        title.Text = IgLocalization.instance.GetString(GetStateTag(state));

        IgDatabase.Mission mission=null;
        if (BrideRia.isInstantiated) mission = BrideRia.i.missionParams.mission;

        if (state == ProgressState.VICTORY)
        {
            ShowResultPanel(victory_elements);
        }
        else
        {
            ShowResultPanel(defeat_elements);
        }
        
        IgIconDesc packicon;
        
        if (mission == null)
        {
            mission_name.Text = "UNKNOWN MISSION";
            packicon = IgIconsManager.instance.GetIcon("EMPTY_TUTOR_DEF");
        }
        else
        {
            mission_name.Text = IgLocalization.instance.GetString(mission.GetNameTag());
            // The pack icon id is built from the pack ident, as "EMPTY_<ident>_DEF".
            packicon = IgIconsManager.instance.GetIcon("EMPTY_" + mission.pack.ident.ToString() + "_DEF");
        }

        IgIconsTools.SetupIcon(packIconLeft, packicon);
        // UVs are rebuilt after the icon changes so the sprite shows the new image.
        packIconLeft.InitUVs();
        packIconLeft.UpdateUVs();
        
        IgIconsTools.SetupIcon(packIconRight, packicon);
        packIconRight.InitUVs();
        packIconRight.UpdateUVs();

        GetReward();
        ShowChests();

        var chals = IgPlayerProfile.i.currentChallenges;
        int c_btns = 0;

        // Fills buttons from the front with challenges that have info, with j bounding both
        // arrays. For example, with three buttons and challenges [a, unknown, b], buttons 0 and 1
        // get a and b, and the next loop blanks button 2.
        for (int i = 0, j = Mathf.Min(challBtns.Length, chals.Length); i < j; ++i)
        {
            var cinf = IgChallengesManager.instance.GetChallengeInfo(chals[i]);
            if (cinf != null) challBtns[c_btns++].SetInfo(cinf.id, cinf.score, cinf.complete);
        }

        for (; c_btns < challBtns.Length; ++c_btns)
        {
            challBtns[c_btns].SetInfo(null, 0, false);
        }

        // Selects the first button's challenge; challBtns must not be empty. A blank first button
        // has a null Id, which clears the description.
        ClickFunction(ClickType.CHALLENGE, challBtns[0].Id);

        var missionChanges = IgChallengesManager.instance.GetMissionChanges();



        // With no mission changes the progress page is still allowed, and ShowProgressElements
        // then plays a sample 0 to 200 slider.
        if (missionChanges == null) wasChallengeComplite = true;else wasChallengeComplite = missionChanges.challengePoints > 0;
        
        gems_c = 0;
        gems_count.Text = gems_c.ToString();
        IgGUIManager.SetStatePanels(progressPanels, false);




        current_winshot = null;

        // For a victory with no mission or in "tutor_b", the picture panel is shown immediately,
        // its children restarted and captured as a UI shot, then hidden again and used as the
        // winshot panel.
        if (state == ProgressState.VICTORY && (mission == null || mission.ident == "tutor_b"))
        {
            IgGUIManager.SetStatePanels(parentPanels, true);
            picscreen_elements.BringInImmediate();
            picscreen_elements.ForeachRecursively(delegate(GameObject obj)
            {
                // Calls Start on every child so they refresh their content before the shot is
                // taken.
                obj.SendMessage("Start", SendMessageOptions.DontRequireReceiver);
            });

            if (IgWinshotMaker.isInstantiated)
            {
                IgWinshotMaker.i.MakeUIShot(gameObject, new Vector3(0, -8, -10), 250.0f, 500.0f);
            }

            picscreen_elements.DismissImmediate();
            IgGUIManager.SetStatePanels(parentPanels, false);

            current_winshot = picscreen_elements;
        }
        else
        {
            // Other victories get a winshot panel only when MakeShot reports success.
            if (state == ProgressState.VICTORY && IgWinshotMaker.isInstantiated && IgWinshotMaker.i.MakeShot(IgCombat.i.playerTeam, BrideRia.i.missionParams))
            {
                current_winshot = winshot_elements;
            }
        }

        // On the winshot path animationPart is left below 1, so the money count waits for
        // Continue.
        if (current_winshot != null)
        {
            current_winshot.BringIn();
            IgGUIManager.SetStatePanels(parentPanels, true, false);
            IgGUIManager.SetStatePanels(smallSizePanels, true, false);
            shareButtonPanel.BringIn();
        }
        else
        {
            animationPart = 1;
            // Counting starts once the first parent panel finishes its bring-in, or at once when
            // no such panel exists.
            if (parentPanels != null && parentPanels.Length > 0 && parentPanels[0] != null) parentPanels[0].onBroughtIn += CalcAll;else CalcAll();
            
            IgGUIManager.SetStatePanels(parentPanels, true, false);
            IgGUIManager.SetStatePanels(smallSizePanels, true, false);
            IgGUIManager.SetStatePanels(missionEndPanels, true, false);
            shareButtonPanel.DismissImmediate();
        }

        // Tapping the background calls Continue, the same as the back button.
        if (IgBackground.isInstantiated) IgBackground.i.Show(backsprite, Continue);

        // Game input is turned off while the menu is up; Hide turns it back on.
        if (IgInput.isInstantiated) IgInput.instance.Disable(this);
    }
    void OnDismiss()
    {
        Hide();
    }

    /// <summary>
    /// Only acts in stage 1; the delayed Invoke lets the panels settle before counting starts.
    /// </summary>
    void CalcAll()
    {
        if (animationPart != 1) return;

        Invoke("CalcBullets", delay_to_begin_calculate);
    }
    void CalcBullets()
    {
        if (animationPart != 1) return;

        CalcLoot();
    }
    /// <summary>
    /// Loot counts from 0 to lootMoney while total moves over the same range; a zero or negative
    /// amount writes "0" and goes straight to the bonus step.
    /// </summary>
    void CalcLoot()
    {
        if (animationPart != 1) return;

        if (reward.lootMoney <= 0)
        {
            allLoot.Text = "0";

            CalcBonus();
        }
        else
        {
            onEndCalculate = CalcBonus;

            StartCalculate(allLoot, 0, reward.lootMoney, 0, reward.lootMoney, string.Empty, string.Empty);
        }
    }
    /// <summary>
    /// Bonus counts from 0 to bonusMoney with a "+ " prefix, while total moves on from lootMoney to
    /// subtotalMoney.
    /// </summary>
    void CalcBonus()
    {
        if (animationPart != 1) return;

        if (reward.bonusMoney <= 0)
        {
            bonus.Text = "0";

            CalcModif();
        }
        else
        {
            onEndCalculate = CalcModif;

            StartCalculate(bonus, 0, reward.bonusMoney, reward.lootMoney, reward.subtotalMoney, "+ ", string.Empty);
        }
    }
    void CalcModif()
    {
        if (animationPart != 1) return;

        // With no modifier money and no special reward there is nothing to count, so the check
        // icons are set at once and counting ends.
        if (reward.modMoney == 0 && string.IsNullOrEmpty(reward.sreward))
        {
            modif.Text = "0";

            SetupModChecks();

            CalcAllMoney();
        }
        else
        {
            // Runs after the modifier count: it shows the special reward, then counts the total up
            // over the special money if there is any.
            onEndCalculate = delegate()
            {
                if (!string.IsNullOrEmpty(reward.sreward)) ShowSpecialReward(false);

                if (reward.specMoney > 0)
                {
                    onEndCalculate = CalcAllMoney;

                    // With subtotalMoney 90000, modMoney 9000 and totalMoney 100000, total counts
                    // from 99000 to 100000.
                    StartCalculate(total, reward.subtotalMoney + reward.modMoney, reward.totalMoney, reward.subtotalMoney + reward.modMoney, reward.totalMoney, string.Empty, string.Empty);
                }
                else
                {
                    CalcAllMoney();
                }
            };

            // The size of modMoney is counted and its sign goes into the prefix, so -5000 shows "-
            // 0" up to "- 5000", while total moves from subtotalMoney to totalMoney minus
            // specMoney.
            StartCalculate(modif, 0, Mathf.Abs(reward.modMoney), reward.subtotalMoney, reward.totalMoney - reward.specMoney,
                             reward.modMoney >= 0 ? "+ " : "- ", 
                             string.Empty); 
        }
    }
    void SetupModChecks()
    {
        SetupModChecks(0);
    }
    /// <summary>
    /// stad 0 sets both icons, 1 only the no-damage icon and 2 only the no-death icon; LateUpdate
    /// sets 1 and 2 at one third and two thirds of the modifier count.
    /// </summary>
    void SetupModChecks(int stad)
    {
        bool notDead = false;
        bool notBlood = false;

        if (IgCombat.isInstantiated && IgCombat.instance.playerTeam != null)
        {
            for (int i = 0; i < IgCombat.instance.playerTeam.Length; ++i)
            {
                // The flags mark a failed condition: a dead member fails both and stops the scan,
                // while a member below max health fails only the no-damage check.
                if (IgCombat.instance.playerTeam[i].dead)
                {
                    notDead = true;
                    notBlood = true;
                    break;
                }
                else if (IgCombat.instance.playerTeam[i].health < IgCombat.instance.playerTeam[i].maxHealth)
                {
                    notBlood = true;
                }
            }
        }

        string uncomplName = "CHALLENGE_FAILD";
        string complName = "CHALLENGE_COMPLETE";

        if (stad == 0 || stad == 1)
        {
            modNotBlood.SetupIcon(notBlood ? uncomplName : complName);
            if (modNotBlood.animation != null) modNotBlood.animation.Play();
        }
        if (stad == 0 || stad == 2)
        {
            modNotDead.SetupIcon(notDead ? uncomplName : complName);
            if (modNotDead.animation != null) modNotDead.animation.Play();
        }
    }
    
    /// <summary>
    /// "gems" and "coins" map to fixed icon ids and any other value is used as the icon id itself;
    /// now set to true shows the panel without its transition.
    /// </summary>
    void ShowSpecialReward(bool now)
    {
        IgIconDesc icon;

        switch (reward.sreward)
        {
            case "gems":
                icon = IgIconsManager.instance.GetIcon("GEM");
                break;
            case "coins":
                icon = IgIconsManager.instance.GetIcon("COINS_MED");
                break;
            default:
                icon = IgIconsManager.instance.GetIcon(reward.sreward);
                break;
        }

        IgIconsTools.SetupIcon(reward_icon, icon);
        IgGUIManager.SetStatePanel(reward_animation, true, now);
    }
    
    /// <summary>
    /// Ends counting: it moves to stage 2, writes the exact total and schedules the chest.
    /// </summary>
    void CalcAllMoney()
    {
        if (animationPart != 1) return;

        animationPart = 2;

        total.Text = reward.totalMoney.ToString();

        ChestAnimDelay();
    }

    /// <summary>
    /// Hides every part of the screen and gives game input back.
    /// </summary>
    void Hide()
    {
        HideEndMissionElements();
        HideProgressElements();
        
        bar.StopAnimation();

        IgGUIManager.SetStatePanels(parentPanels, false, false);
        IgGUIManager.SetStatePanels(smallSizePanels, false, false);

        if (IgBackground.isInstantiated) IgBackground.i.Hide(backsprite);

        if (IgInput.isInstantiated) IgInput.instance.Enable(this);
    }

    void GetReward()
    {
        if (BrideRia.isInstantiated)
        {
            reward = BrideRia.instance.reward;
        }
        else
        {
            // Sample reward for running without BrideRia; place -1 makes the chest take the
            // lost-chest path.
            reward = new BrideRia.Reward();

            reward.lootMoney = 65000;
            reward.bonusMoney = 25000;

            reward.modFactor = 10.0f;

            reward.place = -1;

            reward.lootChest = "chest_gold";
        }
    }

    /// <summary>
    /// Each of the three slots shows the profile's chest in upper case, or "EMPTY" when there is
    /// none or when that slot is reward.place, because the new chest moves into that slot.
    /// </summary>
    void ShowChests()
    {
        string cid = IgPlayerProfile.instance.loot(0);
        IgIconDesc icon;

        if (string.IsNullOrEmpty(cid) || reward.place == 0)
        {
            icon = IgIconsManager.instance.GetIcon("EMPTY");
            IgIconsTools.SetupIcon(chest0, icon);
        }
        else
        {
            icon = IgIconsManager.instance.GetIcon(cid.ToUpper());
            IgIconsTools.SetupIcon(chest0, icon);
        }

        cid = IgPlayerProfile.instance.loot(1);

        if (string.IsNullOrEmpty(cid) || reward.place == 1)
        {
            icon = IgIconsManager.instance.GetIcon("EMPTY");
            IgIconsTools.SetupIcon(chest1, icon);
        }
        else
        {
            icon = IgIconsManager.instance.GetIcon(cid.ToUpper());
            IgIconsTools.SetupIcon(chest1, icon);
        }

        cid = IgPlayerProfile.instance.loot(2);

        if (string.IsNullOrEmpty(cid) || reward.place == 2)
        {
            icon = IgIconsManager.instance.GetIcon("EMPTY");
            IgIconsTools.SetupIcon(chest2, icon);
        }
        else
        {
            icon = IgIconsManager.instance.GetIcon(cid.ToUpper());
            IgIconsTools.SetupIcon(chest2, icon);
        }

        if (string.IsNullOrEmpty(reward.lootChest))
        {
            icon = IgIconsManager.instance.GetIcon("EMPTY");
            IgIconsTools.SetupIcon(newChest, icon);
        }
        else
        {
            icon = IgIconsManager.instance.GetIcon(reward.lootChest.ToUpper());
            IgIconsTools.SetupIcon(newChest, icon);
        }

        // The special reward spot is shown with an empty icon until ShowSpecialReward fills it
        // after the modifier count.
        if (!string.IsNullOrEmpty(reward.sreward))
        {
            reward_place.SetRenderableRecursively(true);

            var icon1 = IgIconsManager.instance.GetIcon("EMPTY");
            IgIconsTools.SetupIcon(reward_icon, icon1);
        }
    }
    /// <summary>
    /// Values 0 to 2 pick the slot the new chest moves to; any other value makes ShowChestAnimation
    /// play the loss.
    /// </summary>
    int GetEmptySlot()
    {
        return reward.place;
    }

    void ChestAnimDelay()
    {
        // With no new chest the chest stage is skipped and Continue can move on at once.
        if (string.IsNullOrEmpty(reward.lootChest))
        {
            animationPart = 4;
        }
        else
        {
            float del = 0;
            if (!string.IsNullOrEmpty(reward.sreward)) del = 0.6f;
            
            Invoke("ShowChestAnimation", delay_to_move_chest + del);
        }
    }

    /// <summary>
    /// Shows the first lost-chest hint phrase, waits for it, then unblocks Continue and moves to
    /// stage 4.
    /// </summary>
    IEnumerator LoseChestDialog()
    {
        if (IgCombat.isInstantiated)
        {
            var hintTag = new IgLocString(IgLocTag.HINT_BOX);
            IgCombatUI.instance.Dialog.ReplaceCamera(IgCombatUI.instance.camera, -0.01f);
            yield return IgCombatUI.instance.Dialog.AddPhrase("CHA_Grenade_1", hintTag.text, true);

            BacketBlock = false;
            animationPart = 4;
        }
    }
    /// <summary>
    /// Reached from the Invoke in ChestAnimDelay and from Continue at stage 2; if a chest
    /// transition is still running, it ends that transition and returns, leaving the stage at 2.
    /// </summary>
    void ShowChestAnimation()
    {
        if (animationPart != 2) return;
        

        if (loseChestAnimation.IsTransitioning)
        {
            loseChestAnimation.GetTransition(UIPanelManager.SHOW_MODE.BringInForward).End();
            return;
        }

        if (moveChestAnimation.IsTransitioning)
        {
            moveChestAnimation.GetTransition(UIPanelManager.SHOW_MODE.BringInForward).End();
            return;
        }

        // Stage 3 holds while the chest moves; the bring-in handlers below set stage 4.
        animationPart = 3;

        var emptySlot = GetEmptySlot();
        Vector3 pos;

        switch (emptySlot)
        {
            case 0:
                pos = chest0.gameObject.transform.position;
                break;
            case 1:
                pos = chest1.gameObject.transform.position;
                break;
            case 2:
                pos = chest2.gameObject.transform.position;
                break;
            default:
                // No slot to move to: the loss panel plays, and the first time only, the hint is
                // recorded and its dialog blocks Continue until it closes.
                loseChestAnimation.CheckActive = false;
                loseChestAnimation.onBroughtIn += delegate () 
                {
                    animationPart = 4;
                };

                if (!IgPlayerProfile.instance.GetHint(IgPlayerProfile.TutorialHint.LOST_CHEST))
                {
                    IgPlayerProfile.instance.SetHint(IgPlayerProfile.TutorialHint.LOST_CHEST);
                    BacketBlock = true;
                    loseChestAnimation.onBroughtIn += delegate ()
                    {
                        this.StartExtendedCoroutine(LoseChestDialog());
                    };
                }
                IgGUIManager.SetStatePanel(loseChestAnimation, true, false);
                BrideRiaEvent.Fire(new BrideRiaEvent.ChestLoss { id = reward.lootChest });
                return;
        }

        // The first animation parameter becomes the offset from the new chest to the target slot,
        // so the transition carries the chest there.
        moveChestAnimation.GetTransition(UIPanelManager.SHOW_MODE.BringInForward).animParams[0].vec = pos - newChest.gameObject.transform.position;

        moveChestAnimation.onBroughtIn += delegate() 
        {
            animationPart = 4;
        };

        IgGUIManager.SetStatePanel(moveChestAnimation, true, chestImmediate);
    }
    #region PROGRESS CODE

    [Header("Progress elements")]
    public SimpleSprite slider_new;
    public SimpleSprite slider_old;

    public IgAutoSetupIcon chalRewardIcon;
    public SpriteText chalRewardText;
    public UIPanel sliderPanel;

    IgChallengeBarClass bar;

    public UIPanel[] progressPanels;
    bool wasShowProgressAnimation = false;

    public SpriteText gems_count;
    int gems_c;
    public SpriteText pointsCount;

    public SpriteText desc;
    #endregion

    /// <summary>
    /// Only acts from stage 4: it moves to stage 5, swaps the result panels for the challenge guide
    /// and the progress panels.
    /// </summary>
    void GoToProgressDelay()
    {
        if (animationPart != 4) return;

        animationPart = 5;

        HideEndMissionElements();

        Camera camera=null;
        if (IgCombatUI.isInstantiated) camera = IgCombatUI.instance.camera;

        IgGuideDialog.ShowChallengesInfo(bar, camera);
        
        ShowProgressElements();
    }

    /// <summary>
    /// Easing for the count-up. Ranges under 100 are linear; otherwise t² is used, except past t
    /// 0.3 when calc_end - calc_start exceeds 10000, where log10(1 + 999t)/3 reaches 1 at t 1. For
    /// 0 to 65000 at t 0.5, log10(500.5)/3 is about 0.9, giving about 58500. The check reads the
    /// field range for the total too.
    /// </summary>
    float Interpolate(float a, float b, float t)
    {
        t = Mathf.Clamp01(t);

        if (Mathf.Abs(b - a) < 100) return a + (b - a) * t;

        if (t > 0.3f && calc_end - calc_start > 10000) return a + (b - a)*Mathf.Log10(1 + 999.0f*t)/3.0f;
        else return a + (b - a) * t*t;
    }

    /// <summary>
    /// a and b give the field's range and c and d the total's range. A count still running is first
    /// set to its end value so it is not left at a middle number.
    /// </summary>
    void StartCalculate(SpriteText _calcText, int a, int b, int c, int d, string sb, string se)
    {
        if (isCalculate)
        {
            isCalculate = false;
            calcText.Text = calc_end.ToString();
        }

        calc_start = a;
        calc_end = b;

        calc_start_total = c;
        calc_end_total = d;

        calcText = _calcText;

        now_time = -delay_to_calculate;

        str_beg = sb;
        str_end = se;

        isCalculate = true;
    }
    void LateUpdate()
    {
        if (isCalculate)
        {
            float k = Interpolate(calc_start, calc_end, now_time / time_to_calculate);

            // Shown values drop to whole hundreds, so 58537 shows as 58500; ranges under 100 show
            // the exact rounded value.
            int showval = (int)Mathf.Round(k) / 100 * 100;

            if (Mathf.Abs(calc_start - calc_end) < 100) showval = (int)Mathf.Round(k);

            // When the total itself is counted, the total line below writes it with the same
            // range.
            if (calcText != total)
            {
                calcText.Text = str_beg + showval.ToString() + str_end;
            }

            k = Interpolate(calc_start_total, calc_end_total, now_time / time_to_calculate);

            int totalval = (int)Mathf.Round(k) / 100 * 100;

            total.Text = totalval.ToString();

            if (calcText == modif)
            {
                // Each check fires in the single frame where now_time crosses its boundary.
                if (now_time < time_to_calculate / 3.0f && now_time + Time.deltaTime >= time_to_calculate / 3.0f) SetupModChecks(1);
                if (now_time < 2 * time_to_calculate / 3.0f && now_time + Time.deltaTime >= 2 * time_to_calculate / 3.0f) SetupModChecks(2);
            }

            now_time += Time.deltaTime;

            // The count ends one frame past time_to_calculate; the exact end values replace the
            // rounded ones before the callback, which may start the next count.
            if (now_time >= time_to_calculate + Time.deltaTime)
            {
                isCalculate = false;

                calcText.Text = str_beg + calc_end.ToString() + str_end;
                total.Text = calc_end_total.ToString();

                if (onEndCalculate != null) onEndCalculate();
            }

            if (SoundToCalculate != null && SoundToCalculate.clip != null && !SoundToCalculate.isPlaying && showval != oldcalcl)
            {
                IgGUIManager.PlayGUIAudioSource(SoundToCalculate);
                oldcalcl = showval;
            }
        }
    }

    /// <summary>
    /// Advances the screen by stage. Below 1 it dismisses the winshot and then starts counting; at
    /// 1 it writes every value at once; at 2 it jumps to the chest; later it goes to the tutorial
    /// guide, the progress page or Close.
    /// </summary>
    void Continue()
    {
        if (animationPart < 1)
        {
            animationPart = 1;

            if (current_winshot)
            {
                Action recalc = delegate()
                {
                    IgGUIManager.SetStatePanels(missionEndPanels, true, false, CalcAll);

                };

                current_winshot.onDismissed += recalc;
                current_winshot.Dismiss();
                shareButtonPanel.Dismiss();
            }
            else CalcAll();

            return;
        }
        if (animationPart == 1)
        {
            isCalculate = false;

            allLoot.Text = reward.lootMoney.ToString();
            bonus.Text = reward.bonusMoney.ToString();
            int r = reward.modMoney;
            modif.Text = (r >= 0 ? string.Empty : "- ") + Mathf.Abs(r);
            
            SetupModChecks();

            if(!string.IsNullOrEmpty(reward.sreward)) ShowSpecialReward(true);
            
            total.Text = reward.totalMoney.ToString();

            CalcAllMoney();

            return;
        }
        if (animationPart == 2)
        {
            isCalculate = false;

            // The chest transition is animated only when the chest has a target slot and the
            // lost-chest hint is not yet set; otherwise it is shown at once.
            if (GetEmptySlot() != -1 && !IgPlayerProfile.instance.GetHint(IgPlayerProfile.TutorialHint.LOST_CHEST)) chestImmediate = false;
            else chestImmediate = true;

            total.Text = reward.totalMoney.ToString();

            ShowChestAnimation();

            return;
        }
        if (BacketBlock)
        {
            return;
        }
        
        // Tutorial victories open the guide page matching the mission's index in the tutorial
        // pack; if no index matches, the screen closes.
        bool is_tutor = BrideRia.isInstantiated && BrideRia.instance.missionParams != null && BrideRia.instance.missionParams.mission != null && BrideRia.instance.missionParams.mission.isTutorial;
        if (is_tutor)
        {
            
            if (state == ProgressState.VICTORY && IgGuideTitle.isInstantiated)
            {
                var pack = IgDatabase.instance.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.TUTOR);

                for (int i = 0; i < pack.missions.Length; ++i)
                {
                    if (pack.missions[i].ident == BrideRia.instance.missionParams.mission.ident)
                    {
                        ToGuide(i);
                        return;
                    }
                }
            }
        }
        else if (wasChallengeComplite)
        {
            // From stage 3 or 4 it shows progress; a second press at stage 5 falls through to
            // Close.
            if (animationPart == 3 || animationPart == 4)
            {
                isCalculate = false;
                                
                total.Text = reward.totalMoney.ToString();

                animationPart = 4;
                GoToProgressDelay();
                return;
            }
        }
        
        Close();
    }
    /// <summary>
    /// Removing the handler before adding it keeps PostMission subscribed only once, even if Close
    /// runs again.
    /// </summary>
    void Close()
    {
        UIPanel _panel = GetComponent<UIPanel>();

        if (BrideRia.isInstantiated)
        {
            _panel.onDismissed -= PostMissionOnDismissed;
            _panel.onDismissed += PostMissionOnDismissed;
        }

        _panel.Dismiss();
    }

    void PostMissionOnDismissed()
    {
        BrideRia.i.PostMission();
    }
    
    /// <summary>
    /// Index 0 shows hero info, 1 enemy info and 2 the hero lustre guide, and the guide's main-menu
    /// action is set to Close; any other index closes the screen.
    /// </summary>
    void ToGuide(int k)
    {
        IgGuideTitle.i.mainMenu = Close;
        
        switch (k)
        {
            case 0:
                IgGuideTitle.i.info.StandartShow(IgGuideInfo.ChangeUnit.HERO);
                backsprite.SetRegim(false);
                HideEndMissionElements();
                if (IgBackground.isInstantiated) Util.SetActiveRecursivelySafe(IgBackground.instance.gameObject, false);
                IgGUIManager.SetStatePanels(smallSizePanels, false, false);
                break;

            case 1:
                IgGuideTitle.i.info.StandartShow(IgGuideInfo.ChangeUnit.ENEMY);
                backsprite.SetRegim(false);
                HideEndMissionElements();
                if (IgBackground.isInstantiated) Util.SetActiveRecursivelySafe(IgBackground.instance.gameObject, false);
                IgGUIManager.SetStatePanels(smallSizePanels, false, false);
                break;

            case 2:
                IgGuideTitle.i.lustre.StandartShow(IgGuideLustre.ChangeUnit.HERO);
                backsprite.SetRegim(false);
                HideEndMissionElements();
                IgGUIManager.SetStatePanels(smallSizePanels, false, false);
                if (IgBackground.isInstantiated) Util.SetActiveRecursivelySafe(IgBackground.instance.gameObject, false);
                break;

            default:
                Close();
                break;
        }
    }

    void HideEndMissionElements()
    {
        IgGUIManager.SetStatePanels(missionEndPanels, false, false);

        defeat_elements.Dismiss();
        victory_elements.Dismiss();
        shareButtonPanel.Dismiss();
    }

    void HideProgressElements()
    {
        IgGUIManager.SetStatePanels(progressPanels, false, false);
    }
    /// <summary>
    /// The slider animates only on the first show for this instance. Old points are the profile's
    /// points minus those gained, so 750 with 150 gained animates 600 to 750 over 6 s; with no
    /// changes a sample 0 to 200 is used.
    /// </summary>
    void ShowProgressElements()
    {
        IgGUIManager.SetStatePanels(progressPanels, true, false);

        if (!wasShowProgressAnimation) 
        {
            wasShowProgressAnimation = true;

            var missionChanges = IgChallengesManager.instance.GetMissionChanges();

            int oldpoints = 0;
            int newpoints = 0;

            if (missionChanges == null)
            {
                missionChanges = new IgChallengesManager.MissionChanges();
                missionChanges.challengePoints = 200;
                oldpoints = 0;
                newpoints = 200;
            }
            else
            {
                oldpoints = IgPlayerProfile.i.challengePoints - missionChanges.challengePoints;
                newpoints = IgPlayerProfile.i.challengePoints;
            }
            if(oldpoints<newpoints)bar.PlaySliderAnimation(oldpoints, newpoints, 6.0f, null );
            else bar.ShowSlider(oldpoints, newpoints);
        }
    }

    public delegate void ClickButtonDelegate(ClickType t, string id);
    public enum ClickType
    {
        CHALLENGE,
        ACHIEVEMENT
    }
    /// <summary>
    /// An empty id clears the description and every tap. A challenge id shows its description and
    /// taps only the matching button, and ACHIEVEMENT clicks change nothing.
    /// </summary>
    void ClickFunction(ClickType t, string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            desc.Text = string.Empty;
            
            for (int i = 0; i < challBtns.Length; ++i) challBtns[i].SetTap(false);
            
            return;
        }

        if (t == ClickType.CHALLENGE)
        {
            desc.Text = IgLocalization.instance.GetString(IgChallengeInfo.IdToDesc(id));
            for (int i = 0; i < challBtns.Length; ++i) challBtns[i].SetTap(challBtns[i].Id == id);
            return;
        }
    }
    
    IgLocalizationTag GetShareText()
    {
        if (!BrideRia.isInstantiated) return IgLocalizationTag.empty;
        if (BrideRia.i.missionParams == null) return IgLocalizationTag.empty;
        if (BrideRia.i.missionParams.mission == null) return IgLocalizationTag.empty;

        // Difficulties below EASY are compared through their index and shared as EASY.
        if ((IgMissionDifficultyIndex)BrideRia.i.missionParams.difficulty < (IgMissionDifficultyIndex)IgMissionDifficulty.EASY)
        {
            return IgShareDialog.FormatMissionTag(BrideRia.i.missionParams.mission.ident, IgMissionDifficulty.EASY);
        }
        else
        {
            return IgShareDialog.FormatMissionTag(BrideRia.i.missionParams.mission.ident, BrideRia.i.missionParams.difficulty);
        }
    }

    void OnShare()
    {
        var tag = GetShareText();
        if (tag.IsEmpty()) return;

        if (IgShareDialog.isInstantiated)
        {
            // Both buttons are dismissed before the reachability check; OnExitShare brings them
            // back when the share dialog exits.
            shareButtonPanel.Dismiss();
            backButtonPanel.Dismiss();
            if (!IgWWWInputHelper.CheckReachability(new IgLocalizationTag(IgShareDialog.instance.err_netw_title), new IgLocalizationTag(IgShareDialog.instance.err_netw_message))) return;
            IgShareDialog.i.ShowShot(tag, OnExitShare, IgShareDialog.ShowReason.MISSION_VICTORY);
        }
    }

    void OnExitShare()
    {
        shareButtonPanel.BringIn();
        backButtonPanel.BringIn();
    }

    /// <summary>
    /// Brings the panel in and plays its own AudioSource when it has one.
    /// </summary>
    static void ShowResultPanel(UIPanel panel)
    {
        panel.BringIn();
        var audioSource = panel.GetComponent<AudioSource>();
        if (audioSource != null) IgGUIManager.PlayGUIAudioSource(audioSource);
    }
}
