/*
 * Queues achievement and challenge popups and shows them one at a time from Update, picking the
 * panel by the notification type's index. A timer dismisses each popup, and the last one in the
 * queue stays longer. Disabling through the locker, or pausing during a share, stops dequeuing and
 * dismisses the current popup early. When nothing is showing or waiting, the GameObject
 * deactivates itself, and Add, Enable and OnFinishShare reactivate it through Activate.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;

public class IgNotificationUI: IgSingletonMonoBehaviour<IgNotificationUI> {

    public enum NotificationType {
        CHALLENGE,
        ACHIEVEMENT
    }

    [Serializable]
    class Panel {
        [SerializeField]
        public UIPanel panel;
        [SerializeField]
        public SpriteText text;
        [SerializeField]
        public UIButton shareButton;
        [SerializeField]
        public IgGUIInputHelper panelControl;
    }

    class Notification {
        public NotificationType type;
        public string id;
        public string icon;
        public Action onShown;
    }

    Notification currentNotification;
    bool isPaused;

    /// <summary>
    /// Shown time per popup. With the defaults of 1 and 2, a popup that still has others queued
    /// behind it dismisses after more than 1 s, and the last one after more than 3 s.
    /// </summary>
    [SerializeField]
    float showTime = 1.0f;
    [SerializeField]
    float showTimeLast = 2.0f;

    float timer;

    Queue<Notification> notificationsQueue = new Queue<Notification>();

    /// <summary>
    /// Indexed by (int)NotificationType, so element 0 is the challenge panel and element 1 is the
    /// achievement panel.
    /// </summary>
    [SerializeField]
    Panel[] panels = new Panel[2];

    public bool isShows {
        get { return currentNotification != null; }
    }

    public bool isEmpty {
        get { return notificationsQueue.Count == 0; }
    }

    bool needShowNotification {
        get { return !isEmpty && !isDisabledOrPaused; }
    }

    void Activate() {
        // Undoes the self-deactivation in Update whenever a popup is showing, or one is queued and
        // nothing blocks it.
        if (isShows || needShowNotification) {
            gameObject.SetActiveSafe(true);
        }
    }

    public void Add(IgAchievementInfo a, Action onShown) {
        Add(NotificationType.ACHIEVEMENT, a.id, a.iconName, onShown);
    }

    public void Add(IgChallengeInfo ch, Action onShown) {
        Add(NotificationType.CHALLENGE, ch.id, ch.iconName, onShown);
    }

    void Add(NotificationType type, string id, string icon, Action _onShown) {
        notificationsQueue.Enqueue(new Notification {
            id = id,
            icon = icon,
            type = type,
            onShown = _onShown
        });
        Activate();
    }

    IgLocker disabled = new IgLocker();

    /// <summary>
    /// Does not hide anything directly; Update sees isDisabledOrPaused, starts dismissing the
    /// current panel and stops dequeuing.
    /// </summary>
    public void Disable(object _disabler) {
        disabled.Lock(_disabler);
    }

    public void Enable(object _disabler) {
        // Activate is needed because Update may already have deactivated the object while it was
        // locked.
        disabled.Unlock(_disabler);
        Activate();
    }

    public bool isEnabled {
        get { return !disabled; }
    }

    bool isDisabledOrPaused {
        get { return isPaused || disabled; }
    }

    public void Dismiss() {
        if (isShows && currentPanel != null) {
            // Hides the current panel at once, with no transition.
            currentPanel.panel.DismissImmediate();
        }
    }

    Panel currentPanel {
        get { return currentNotification == null ? null : panels[(int)currentNotification.type]; }
    }

    public void Start() {
        // Expects exactly two panels, one for each notification type.
        panels[0].panelControl.Clicked += OnPanelClick;
        panels[1].panelControl.Clicked += OnPanelClick;

        panels[0].panel.DismissImmediate();
        panels[1].panel.DismissImmediate();
    }

    void Update() {
        // Runs every frame, even while nothing is showing.
        disabled.Cleanup();

        if (!isShows) {
            if (needShowNotification) {

                // Dequeuing makes isShows true, so currentPanel resolves to this notification's
                // panel.
                var nextNotification = notificationsQueue.Dequeue();
                currentNotification = nextNotification;
                var p = currentPanel;

                IgLocalizationTag textTag = IgLocalizationTag.empty;
                switch (nextNotification.type) {
                    case NotificationType.CHALLENGE:
                        textTag = IgChallengeInfo.IdToName(nextNotification.id);
                        break;
                    case NotificationType.ACHIEVEMENT:
                        textTag = IgAchievementInfo.Name(nextNotification.id);
                        break;
                }

                p.text.Text = IgSingletonClassic<IgLocalization>.i.GetString(textTag);
                if (nextNotification.onShown != null) {
                    // The onShown callback fires once the panel's bring-in finishes.
                    p.panel.onBroughtIn += nextNotification.onShown;
                }
                p.panel.BringIn();

                // Removing before adding keeps at most one copy of the handler attached.
                IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack -= OnPanelClick;
                IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack += OnPanelClick;

                // Reset after bring-in starts, so each popup's time counts from this frame.
                UpdateShareButton(p.shareButton);

                timer = 0;
                
            } else {
                gameObject.SetActiveSafe(false);
            }
        } else {
            timer += Time.deltaTime;

            var dismissTime = showTime;

            if (notificationsQueue.Count == 0) {
                // Last notification in queue.
                dismissTime += showTimeLast;
            }

            // Example with the defaults on the last popup: the dismiss starts once the timer
            // passes 3 s. If the transition never clears currentNotification through OnDismised,
            // the popup is force-dismissed after 6 s.
            if (timer > dismissTime || isDisabledOrPaused) {
                var p = currentPanel.panel;
                // Dismiss is started only while the panel is not in a transition.
                if (!p.IsTransitioning) {
                    p.onDismissed += OnDismised;
                    p.Dismiss();
                    IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack -= OnPanelClick;
                    UpdateShareButton(currentPanel.shareButton);
                }
                if (timer > dismissTime + 3) {
                    p.DismissImmediate();
                    currentNotification = null;
                    IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack -= OnPanelClick;
                }
            }
        }
    }

    void OnDismised() {
        currentNotification = null;
    }

    /// <summary>
    /// Returns an empty tag with reason OVER for null; Update and UpdateShareButton treat an empty
    /// tag as nothing to share.
    /// </summary>
    static IgLocalizationTag FormatShareText(Notification ntf, out IgShareDialog.ShowReason sr) {
        sr = IgShareDialog.ShowReason.OVER;
        if (ntf == null) {
            return IgLocalizationTag.empty;
        }

        switch (ntf.type) {
            case NotificationType.CHALLENGE:
                sr = IgShareDialog.ShowReason.CHALLENGE;
                return IgShareDialog.FormatChallengeTag(ntf.id);
            case NotificationType.ACHIEVEMENT:
                sr = IgShareDialog.ShowReason.ACHIEVEMENT;
                return IgShareDialog.FormatAchievementTag(ntf.id);
        }
        return IgLocalizationTag.empty;
    }

    void OnShare() {
        IgShareDialog.ShowReason showReason;
        var ltag = FormatShareText(currentNotification, out showReason);
        // Without share text, nothing is opened and the button is not refreshed.
        if (ltag.IsEmpty()) {
            return;
        }

        if (IgSingletonMonoBehaviour<IgShareDialog>.isInstantiated) {
            // If the share dialog exists but the network check fails, the method returns without
            // pausing.
            if (!IgWWWInputHelper.CheckReachability(new IgLocalizationTag(IgSingletonMonoBehaviour<IgShareDialog>.instance.err_netw_title), new IgLocalizationTag(IgSingletonMonoBehaviour<IgShareDialog>.instance.err_netw_message))) {
                return;
            }

            // Pausing makes Update dismiss the current popup and hold the queue until
            // OnFinishShare clears the flag.
            isPaused = true;

            IgSingletonMonoBehaviour<IgShareDialog>.i.ShowWithMoneyCheck(
                ltag,
                currentNotification.icon,
                OnFinishShare,
                showReason,
                currentNotification.id);
        }

        // Because isPaused is now set, the button is refreshed to disabled.
        if (currentPanel != null) {
            UpdateShareButton(currentPanel.shareButton);
        }
    }

    /// <summary>
    /// Activate resumes the queue if Update deactivated the object during the share.
    /// </summary>
    void OnFinishShare() {
        isPaused = false;
        Activate();
    }

    void UpdateShareButton(UIButton button) {
        using (new TemporaryActivate(button.gameObject)) {
            IgShareDialog.ShowReason showReason;
            // The button is enabled only while the queue is neither disabled nor paused and the
            // current notification has share text; with no notification, it is disabled.
            button.controlIsEnabled = !isDisabledOrPaused && !FormatShareText(currentNotification, out showReason).IsEmpty();
        }
    }

    void OnPanelClick() {
        if (isShows) {
            // Example with the defaults: the timer jumps to 3, which already exceeds showTime when
            // others are queued, so the next Update dismisses the popup. For the last popup, one
            // more frame's delta pushes it past 3.
            timer = showTime + showTimeLast;
        }
    }

    /// <summary>
    /// Yields the current profile's achievement name tags and every challenge name tag the popups can show.
    /// </summary>
    [LocalizationTag]
    IEnumerator LocalizationTags() {
        foreach (var a in ProfileInfo.instance.Achievements) {
            yield return IgAchievementInfo.Name(a);
        }
        var allUserChallenges = new List<IgChallengeInfo>();
        // ForeachChallenge fills the list before any challenge tag is yielded.
        IgChallengesManager.i.ForeachChallenge(allUserChallenges.Add);
        foreach (var c in allUserChallenges) {
            yield return IgChallengeInfo.IdToName(c.id);
        }
    }

    public override void OnDestroy() {
        if (IgSingletonMonoBehaviour<IgGUIManager>.isInstantiated) {
            // Removal runs unconditionally, since removing a delegate that is not attached leaves
            // the event unchanged.
            IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack -= OnPanelClick;
        }
        base.OnDestroy();
    }
}
