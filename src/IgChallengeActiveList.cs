/*
 * Shows the player's current challenges as a fixed set of button slots, a description text and a
 * progress bar toward the next challenge-point reward. Start wires each slot's click delegate to
 * ClickFunction, hides the panels, hooks the pause menu's back callback and adds an
 * IgChallengeBarClass component. ShowChallengeActiveList fills the slots from the profile,
 * reselects the last or first challenge, and starts the bar from the points gained in the latest
 * mission changes. Selection is shared through lastChallengeId, and ClickFunction keeps only the
 * slot whose Id matches tapped.
 */
using UnityEngine;

public class IgChallengeActiveList : IgSingletonMonoBehaviour<IgChallengeActiveList>
{
    public GameObject complete_ch_elements;

    public delegate void ClickChallengeButtonDelegate(string id);

    [System.Serializable] //button class, same as challenge list
    public class ChallengeBtn
    {
        public GameObject obj;
        public GameObject progr_obj;

        IgGUIInputHelper btn;
        IgLocalized loc;
        SpriteText points;
        SimpleSprite icon;
        SimpleSprite diff;
        SpriteText progress;

        public ClickChallengeButtonDelegate del;

        string id;
        public string Id
        {
            get { return id; }
        }

        //initial
        public void Initial()
        {
            // Takes the first IgGUIInputHelper under obj, so obj needs at least one or the index
            // throws.
            btn = obj.GetComponentsInChildren<IgGUIInputHelper>(true)[0];

            // A click on a slot that is already tapped sends an empty id, which ClickFunction
            // treats as a deselect that clears the description. Otherwise the slot's own id is
            // sent. The lambda reads id when the click happens, so it follows later SetInfo calls.
            btn.Clicked += ()
                => {
                    if (del != null)
                    {
                        if (btn.State == "tap")
                        {
                            del(string.Empty); //untap
                        }
                        else
                        { 
                            del(id); //tap
                        }
                    }
                };

            SpriteText[] SpriteTextArray = obj.GetComponentsInChildren<SpriteText>(true);

            // If several children are named "_points", the last one found wins; if none is, points
            // stays null.
            for (int i = 0; i < SpriteTextArray.Length; i++)
            {
                if (SpriteTextArray[i].gameObject.name == "_points")
                {
                    points = SpriteTextArray[i];
                }
            }

            loc = obj.GetComponentsInChildren<IgLocalized>(true)[0];

            // The progress text and the status icon come from progr_obj, while the name, points
            // and difficulty icon come from obj.
            progress = progr_obj.GetComponentsInChildren<SpriteText>(true)[0];

            SimpleSprite[] SImpleSpriteArray = progr_obj.GetComponentsInChildren<SimpleSprite>(true);

            for (int i = 0; i < SImpleSpriteArray.Length; i++)
            {
                if (SImpleSpriteArray[i].gameObject.name == "_icon")
                {
                    icon = SImpleSpriteArray[i];
                }
            }

            SImpleSpriteArray = obj.GetComponentsInChildren<SimpleSprite>(true);

            for (int i = 0; i < SImpleSpriteArray.Length; i++)
            {
                if (SImpleSpriteArray[i].gameObject.name == "_diff_icon")
                {
                    diff = SImpleSpriteArray[i];
                }
            }
        }

        // set challenge info
        public void SetInfo(
            string _id, int _p, int now_prog, int max_progr)    //now_prog < 0 - failed
        {
            // A null or empty id turns the slot into a locked, blank placeholder. Otherwise the
            // status is chosen in this order: negative now_prog means failed, now_prog >=
            // max_progr means complete, max_progr == 1 gets the uncomplete icon with no count, and
            // anything else shows the "now / max" text. Examples: (2, 5) shows "2 / 5", (5, 5) is
            // complete, and (-1, 5) is failed.
            id = _id;

            if (!string.IsNullOrEmpty(id))
            {
                btn.Tap = false;
                btn.Lock = false;
                btn.enableClick = true;

                obj.SetRenderableRecursively(true);
                progr_obj.SetRenderableRecursively(true);

                loc.Localize(IgChallengeInfo.IdToName(id));
                points.Text = _p.ToString();

                // The difficulty icon key is built from the point value, so _p = 3 looks up
                // "CHALLENGE_DIFF_3".
                IgIconDesc id_ch = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon("CHALLENGE_DIFF_" + _p.ToString());
                IgIconsTools.SetupIcon(diff, id_ch);

                if (now_prog < 0)
                {
                    IgIconDesc id = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon("CHALLENGE_FAILD");
                    IgIconsTools.SetupIcon(icon, id);
                    progress.Text = string.Empty;
                }
                else if (now_prog >= max_progr)
                {
                    IgIconDesc id = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon("CHALLENGE_COMPLETE");
                    IgIconsTools.SetupIcon(icon, id);
                    progress.Text = string.Empty;
                }
                else if (max_progr == 1)
                {
                    IgIconDesc id = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon("CHALLENGE_UNCOMPLETE");
                    IgIconsTools.SetupIcon(icon, id);
                    progress.Text = string.Empty;
                }
                else
                {
                    IgIconDesc id = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon("EMPTY");
                    IgIconsTools.SetupIcon(icon, id);
                    progress.Text = now_prog.ToString() + " / " + max_progr.ToString();
                }
            }
            else
            {
                btn.Lock = true;
                btn.enableClick = false;
                btn.Tap = false;

                // A placeholder keeps its frame visible but hides both icons and the progress
                // object.
                obj.SetRenderableRecursively(true);

                icon.SetRenderableRecursively(false);
                diff.SetRenderableRecursively(false);
                progr_obj.SetRenderableRecursively(false);

                loc.LocalizeSpace();
                points.Text = string.Empty;
            }
        }

        public void SetTap(bool tap)
        {
            // A placeholder slot is forced untapped, whatever state is requested.
            if (string.IsNullOrEmpty(id))
            {
                tap = false;
            }
            btn.Tap = tap;
        }
    }

    /// <summary>
    /// Lets Start run only once, even though ShowChallengeActiveList may call it before Unity does.
    /// </summary>
    bool wasStarted = false;

    /// <summary>
    /// Holds the last non-empty selection so it is restored on the next show. ClickFunction never
    /// clears it.
    /// </summary>
    private string lastChallengeId = string.Empty;

    /// <summary>
    /// Makes sure BackClickCallBack is subscribed at most once. Both Start and
    /// ShowChallengeActiveList check it, because the pause menu may not exist yet when Start runs.
    /// </summary>
    bool backSet = false;

    public SpriteText desc;
    public UIPanel[] panels;            

    public ChallengeBtn[] allbtns = new ChallengeBtn[0];
    bool isShow = false;

    //add class
    public IgChallengeBarClass bar
    {
        get;
        private set;
    }

    public SimpleSprite slider_new;     // bar for slider
    public SimpleSprite slider_old;

    public IgAutoSetupIcon chalRewardIcon;       //reward icon
    public SpriteText chalRewardCount;           //reward currency

    public SpriteText pointCount;

    void Start()
    {
        if (wasStarted) { return; }
        wasStarted = true;

        for (int i = 0; i < allbtns.Length; i++)
        {
            allbtns[i].Initial();
            allbtns[i].del = ClickFunction;
        }

        IgGUIManager.SetStatePanels(panels, false, true);
        if (IgSingletonMonoBehaviour<BrideRiaPauseMenu>.isInstantiated && !backSet)
        {
            IgSingletonMonoBehaviour<BrideRiaPauseMenu>.instance.BackClickCallBack += ChalengesChangeState;
            backSet = true;
        }

        #region add bar-class

        // The bar is added at runtime here, so it stays null until Start has run. This is why
        // ShowChallengeActiveList calls Start first.
        bar = gameObject.AddComponent<IgChallengeBarClass>();
        bar.SetBarElements(
            slider_new, slider_old,
            pointCount,
            chalRewardIcon, chalRewardCount);

        #endregion
    }

    public bool IsShow
    {
        get { return isShow; }
    }

    public void ShowChallengeActiveList()
    {
        if (!wasStarted) Start();

        isShow = true;

        IgGUIManager.SetStatePanels(panels, true, false);

        var chalList = IgSingletonClassic<IgPlayerProfile>.i.currentChallenges;
        // With no current challenges, the completed-state elements are shown and every slot is
        // hidden.
        if (IgUtils.IsArrayNone(chalList))
        {
            complete_ch_elements.SetRenderableRecursively(true);

            for (int i = 0; i < allbtns.Length; i++)
            {
                allbtns[i].obj.SetRenderableRecursively(false);
                allbtns[i].progr_obj.SetRenderableRecursively(false);
            }
        }
        else
        {
            complete_ch_elements.SetRenderableRecursively(false);

            // jj counts the filled slots separately from j, so null entries and unknown ids leave
            // no gaps. Example: with 3 slots and the list [A, null, B], A goes to slot 0, B to
            // slot 1, and slot 2 becomes a placeholder.
            int jj = 0;

            // Only as many challenges as there are slots are looked at.
            int l=Mathf.Min(allbtns.Length, chalList.Length);
            for (var j = 0; j < l; j++)
            {
                if (chalList[j] == null)
                {
                    continue;
                }

                IgChallengeInfo c = IgSingletonClassic<IgChallengesManager>.instance.GetChallengeInfo(chalList[j].id);

                if (c != null)
                {
                    // A failed challenge passes -1 as its progress, which selects the failed icon
                    // in SetInfo.
                    allbtns[jj++].SetInfo(c.id, c.score, c.failed ? -1 : c.points, c.condition);
                }
            }

            for (int j = jj; j < allbtns.Length; j++)
            {
                allbtns[j].SetInfo(null, 0, 0, 0);
            }
        }

        // With no remembered selection, the first slot is selected, so allbtns must have at least
        // one element.
        if (string.IsNullOrEmpty(lastChallengeId))
        {
            ClickFunction(allbtns[0].Id);               //first on top
        }
        else
        {
            ClickFunction(lastChallengeId);
        }

        #region activate bar

        // A null result is replaced by a new MissionChanges, so the bar still gets a start value.
        // Example: with 40 profile points and 15 gained, the slider runs from 25 to 40.
        var missionsChanges = IgSingletonClassic<IgChallengesManager>.instance.GetMissionChanges()
            ?? new IgChallengesManager.MissionChanges();

        int point_start = IgSingletonClassic<IgPlayerProfile>.instance.challengePoints
            - missionsChanges.challengePoints;
        int point_end = IgSingletonClassic<IgPlayerProfile>.instance.challengePoints;

        bar.ShowSlider(point_start, point_end);
        #endregion

        if (IgSingletonMonoBehaviour<BrideRiaPauseMenu>.isInstantiated && !backSet)
        {
            IgSingletonMonoBehaviour<BrideRiaPauseMenu>.instance.BackClickCallBack += ChalengesChangeState;
            backSet = true;
        }
    }

    /// <summary>
    /// Going back from the pause menu while it is in the CHALLENGES state closes this list.
    /// </summary>
    void ChalengesChangeState(BrideRiaPauseMenu.StateEnum st)
    {
        if (st == BrideRiaPauseMenu.StateEnum.CHALLENGES)
        {
            HideChallengeActiveList();
        }
    }

    public void HideChallengeActiveList()
    {
        isShow = false;

        if (IgSingletonMonoBehaviour<BrideRiaPauseMenu>.isInstantiated)
        {
            // When there are panels, the pause menu's elements come back on the first panel's
            // onDismissed event; otherwise they come back at once.
            if (panels.Length > 0)
            {
                panels[0].onDismissed += IgSingletonMonoBehaviour<BrideRiaPauseMenu>.instance.ShowElements;
            }
            else
            {
                IgSingletonMonoBehaviour<BrideRiaPauseMenu>.instance.ShowElements();
            }
        }
        IgGUIManager.SetStatePanels(panels, false, false);
    }

    /// <summary>
    /// An empty id untaps every slot and clears the description, but it leaves lastChallengeId as
    /// it was.
    /// </summary>
    void ClickFunction(string id)
    {
        for (int i = 0; i < allbtns.Length; i++)
        {
            allbtns[i].SetTap(id == allbtns[i].Id);
        }

        if (string.IsNullOrEmpty(id))
        {
            desc.Text = string.Empty;
        }
        else
        {
            lastChallengeId = id;
            desc.Text = IgSingletonClassic<IgLocalization>.instance.GetString(IgChallengeInfo.IdToDesc(id));
        }
    }
}
