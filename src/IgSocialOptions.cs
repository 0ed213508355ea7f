/*
 * Drives the social section of the options menu and a sharing progress bar. Each LoginOptionButton
 * binds a button, an optional small icon and an optional option slider to the Facebook or Twitter
 * manager. It logs in or out when the slider moves and refreshes itself when the manager reports a
 * state change. The outer component initializes these buttons once and refreshes them on each
 * later enable. It also rebuilds the bar's marks and fill from the profile's sharing points and
 * the database's award marks whenever the points differ from the last drawn value.
 */
using UnityEngine;
using System.Collections.Generic;

public class IgSocialOptions : MonoBehaviour 
{
    [System.Serializable]
    public class LoginOptionButton : IgShareDialog.LoginButton
    {
        public SocialType socialType;
        public SimpleSprite smallIcon;
        public IgOptionsSlider slider;

        private bool blockSlider;

        public string err_netw_title = IgLocTag.GUI_NOINTERNET_TITLE.tag;
        public string err_netw_message = IgLocTag.GUI_NOINTERNET_MESSAGE.tag;

        /// <summary>
        /// Picks the manager for socialType and subscribes UpdateState to its state event;
        /// OnDestroy removes that subscription. This switch sets no manager for any other type.
        /// </summary>
        public void Initial()
        {
            switch (socialType)
            {
                case SocialType.FACEBOOK:
                    social = IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance;
                    IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.changeFacebookState += UpdateState;
                    break;
                case SocialType.TWITTER:
                    social = IgSingletonMonoBehaviourAuto<IgTwitterManager>.instance;
                    IgSingletonMonoBehaviourAuto<IgTwitterManager>.instance.changeTwitterState += UpdateState;
                    break;
            }
            button.Clicked = OnAvatarClick;

            if (slider != null)
            {
                // The slider reads 1 while the manager is logged in and 0 otherwise, and slider
                // changes go to SliderChange.
                slider.CustomGetOptionValue = () => 
                {
                    return social.loggedIn ? 1 : 0;
                };

                slider.CustomSetOptionValue = SliderChange;
            }

            if (smallIcon != null)
            {
                Texture t = defaultTexture;
                smallIcon.renderer.material.mainTexture = t;
                smallIcon.SetUVs(new Rect(0, 0, 1, 1));
            }

            if (signButton != null)
            {
                signButton.Clicked += OnAvatarClick;
            }

            UpdateState(ChangeStateReason.NOREASON);
        }

        /// <summary>
        /// Google Plus entries refresh only through the base class and keep their button disabled,
        /// and a waiting-state change skips the extra steps. For any other reason, the options menu
        /// is first switched to the socials page if it is showing another page. The small icon is
        /// then enabled only when a non-default texture is in use, and the slider is refreshed.
        /// </summary>
        public override void UpdateState(ChangeStateReason reason)
        {
            if (socialType == SocialType.GOOGLEPLUS)
            {
                base.UpdateState(reason);
                IgGUIManager.SetEnableEZGUI(button.gameObject, false);
                return;
            }
            
            if (reason == ChangeStateReason.CHANGE_WAITING)
            {
                base.UpdateState(reason);
                return;
            }

            if (IgSingletonMonoBehaviour<IgOptionsMenu>.instance.IsShow &&
                IgSingletonMonoBehaviour<IgOptionsMenu>.instance.currentState != IgOptionsMenu.OptionState.SOCIALS)
            {
                IgSingletonMonoBehaviour<IgOptionsMenu>.instance.ChangeState(IgOptionsMenu.OptionState.SOCIALS);
            }

            base.UpdateState(reason);

            if (smallIcon != null)
            {
                IgGUIManager.SetEnableEZGUI(smallIcon.gameObject, !UseDefaultTexture);
            }

            if (slider != null)
            {
                slider.UpdateValue();
            }
        }

        /// <summary>
        /// cur is the slider's new value, where 1 means logged in; save is not read here. Moving to
        /// 1 first checks network reachability, and if that fails the state is refreshed instead of
        /// logging in.
        /// </summary>
        void SliderChange(int cur, bool save)
        {
            switch (socialType)
            {
                case SocialType.FACEBOOK:
                    if (cur == 1)
                    {
                        if (!IgWWWInputHelper.CheckReachability(new IgLocalizationTag(err_netw_title), new IgLocalizationTag(err_netw_message)))
                        {
                            UpdateState(ChangeStateReason.NOREASON);
                            return;
                        }

                        IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.StartLogin();
                    }
                    else
                    {
                        IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.UnLogin();
                    }

                    break;
                case SocialType.TWITTER:
                    if (cur == 1)
                    {
                        // Until the login callback runs, blockSlider and the slider lock stop
                        // further moves from starting a second login. Moves are also ignored while
                        // the menu already shows the Twitter page.
                        if (blockSlider)
                        {
                            return;
                        }

                        if (IgSingletonMonoBehaviour<IgOptionsMenu>.instance.currentState == IgOptionsMenu.OptionState.TWITTER)
                            return;

                        if (!IgWWWInputHelper.CheckReachability(new IgLocalizationTag(err_netw_title), new IgLocalizationTag(err_netw_message)))
                        {
                            UpdateState(ChangeStateReason.NOREASON);
                            return;
                        }

                        blockSlider = true;
                        slider.Lock(true);
                        // On success, the menu moves to the Twitter page if it is open on another
                        // page; on failure, the slider is refreshed. Both cases release the lock.
                        IgSingletonMonoBehaviourAuto<IgTwitterManager>.instance.Login(delegate(bool success) 
                            {
                                if (success && IgSingletonMonoBehaviour<IgOptionsMenu>.isInstantiated && IgSingletonMonoBehaviour<IgOptionsMenu>.instance.IsShow &&
                                    IgSingletonMonoBehaviour<IgOptionsMenu>.instance.currentState != IgOptionsMenu.OptionState.TWITTER)
                                {
                                    IgSingletonMonoBehaviour<IgOptionsMenu>.instance.ChangeState(IgOptionsMenu.OptionState.TWITTER);
                                }

                                if (!success)
                                {
                                    slider.UpdateValue();
                                }

                                blockSlider = false;
                                slider.Lock(false);
                            });
                    }
                    else
                    {
                        IgSingletonMonoBehaviourAuto<IgTwitterManager>.instance.UnLogin();
                    }

                    break;
            }
        }

        /// <summary>
        /// A click while logged in toggles the manager's post flag and refreshes the entry. While
        /// logged out, it sets the slider to 1, the logged-in position.
        /// </summary>
        void OnAvatarClick()
        {
            if (social.loggedIn)
            {
                social.post = !social.post;
                UpdateState(ChangeStateReason.NOREASON);
            }
            else
            {
                if (slider != null)
                {
                    slider.UpdateValue(1);
                }
            }
        }

        public void OnDestroy()
        {
            // The subscription is removed only if the manager instance already exists.
            switch (socialType)
            {
                case SocialType.FACEBOOK:
                    if (IgSingletonMonoBehaviourAuto<IgFacebookManager>.isInstantiated)
                    {
                        IgSingletonMonoBehaviourAuto<IgFacebookManager>.instance.changeFacebookState -= UpdateState;
                    }
                    break;
                case SocialType.TWITTER:
                    if (IgSingletonMonoBehaviourAuto<IgTwitterManager>.isInstantiated)
                    {
                        IgSingletonMonoBehaviourAuto<IgTwitterManager>.instance.changeTwitterState -= UpdateState;
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Wraps one instantiated mark. The first UIPanel and first SpriteText under it, inactive ones
    /// included, serve as its effect and as the label showing the mark's progress value.
    /// </summary>
    private class SharingMark
    {
        public GameObject go { get; private set; }

        private SpriteText count;
        private UIPanel effect;

        public void Initial(GameObject obj, int c)
        {
            go = obj;

            effect = obj.GetComponentsInChildren<UIPanel>(true)[0];
            count = obj.GetComponentsInChildren<SpriteText>(true)[0];

            count.Text = c.ToString();
        }

        public void PlayEffect()
        {
            effect.BringIn();
        }

        public Vector3 Position
        {
            get
            {
                return effect.gameObject.transform.position;
            }
        }

        public void Destroy()
        {
            IgSingletonMonoBehaviour<IgGUIManager>.instance.DestroyGameObject(go);
        }
    }

	public LoginOptionButton[] loginButtons;
	private bool wasStarted;

    public SimpleSprite slider;
    public GameObject markPrefab;

    public UIPanel sliderPanel;

    public SpriteText sliderCount;

    public Vector3 markDelta = new Vector3(0, 40, -0.2f);

    private int sliderposition = -1;
    private List<SharingMark> marks;
    
    /// <summary>
    /// Start can also be reached through UpdateAll before Unity calls it, and wasStarted makes the
    /// second call return.
    /// </summary>
    void Start()
    {
        if (wasStarted)
        {
            return;
        }

        wasStarted = true;
        
        for (int i = 0; i < loginButtons.Length; ++i)
        {
            loginButtons[i].Initial();
        }
        UpdateAll();
    }

    void OnEnable()
    {
        if (wasStarted)
        {
            UpdateAll();
        }
    }

    void OnDestroy()
    {
        if (!wasStarted)
        {
            return;
        }
        for (int i = 0; i < loginButtons.Length; ++i)
        {
            loginButtons[i].OnDestroy();
        }
    }

    /// <summary>
    /// On first use, Start initializes the buttons, and Initial already refreshes each one; later
    /// calls refresh every button here. sliderposition starts at -1, so the bar is drawn on the
    /// first pass and afterwards only when the profile's points change.
    /// </summary>
    void UpdateAll()
    {
        if (!wasStarted)
        {
            Start();
        }
        else
        {
            for (int i = 0; i < loginButtons.Length; ++i)
            {
                loginButtons[i].UpdateState(ChangeStateReason.NOREASON);
            }
        }

        if (sliderposition != IgSingletonClassic<IgPlayerProfile>.instance.SharingProgressPoints)
        {
            CalculateSliderParameters(IgSingletonClassic<IgPlayerProfile>.instance.SharingProgressPoints);
        }

    }

    /// <summary>
    /// Finds the window of award marks around the current points. index is the first mark whose
    /// progress exceeds the points, or the last mark if none does. The bar runs from the mark
    /// before index to the mark after it, clamped to the list's ends. The search treats the list as
    /// ordered by ascending progress and needs at least one entry.
    /// </summary>
    private void CalculateSliderParameters(int nowPosition)
    {
        sliderposition = nowPosition;

        if (sliderCount != null)
        {
            sliderCount.Text = sliderposition.ToString();
        }

        List<IgDatabase.AwardMark> list = IgSingletonClassic<IgDatabase>.instance.sharingMarks;

        int size = Mathf.RoundToInt(slider.width);
        int index = list.Count - 1;
        for (int i = 0; i < list.Count; ++i)
        {
            if (list[i].progress > nowPosition)
            {
                index = i;
                break;
            }
        }

        int minBarPosition = 0;
        int maxBarPosition = list[list.Count - 1].progress;

        if (index > 0)
        {
            minBarPosition = list[index - 1].progress;
        }
        if ((index + 1) < list.Count)
        {
            maxBarPosition = list[index + 1].progress;
        }

        int delta = minBarPosition;
        int barLength = maxBarPosition - minBarPosition;

        // Old marks are destroyed, and new ones are created on every redraw.
        if (marks != null)
        {
            for (int i = 0; i < marks.Count; ++i)
            {
                marks[i].Destroy();
            }
            marks.Clear();
        }
        else
        {
            marks = new List<SharingMark>();
        }

        // Each mark inside the window is placed across the sprite width, measured from its left
        // edge, and the ratio uses integer division. With marks 10, 25, 50, 100 and 30 points,
        // index is 2, the window is 25 to 100 and barLength is 75. With width 200, mark 50 sits at
        // -100 + 200 * 25 / 75 = -100 + 66 = -34, before markDelta is added.
        for (int i = 0; i < list.Count; ++i)
        {
            if ((list[i].progress >= minBarPosition) && (list[i].progress <= maxBarPosition))
            {
                SharingMark sm = new SharingMark();
                GameObject go = Radical.AddChild(slider.gameObject, markPrefab.transform);
                go.transform.localPosition = new Vector3(-size * 0.5f + size * (list[i].progress - delta) / barLength, 0f, 0f) + markDelta;
                sm.Initial(go, list[i].progress);
                marks.Add(sm);
            }
        }
        
        // Every child of the bar, including the new marks, is registered with sliderPanel.
        Transform[] childs = slider.gameObject.GetComponentsInChildren<Transform>(true);

        for (int i = 0; i < childs.Length; ++i)
        {
            sliderPanel.AddSubject(childs[i].gameObject);
        }
        
        // The fill is the points' share of the window: (30 - 25) / 75, about 0.067 in the example
        // above, passed to TruncateRight.
        nowPosition -= delta;
        slider.TruncateRight((float)nowPosition / barLength);
    }
}
