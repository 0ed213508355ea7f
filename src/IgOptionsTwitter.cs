/*
 * A Twitter options panel that shows either the signed-in account name or a PIN entry row,
 * depending on the Twitter manager's saved-login state. Start subscribes the PIN button and the
 * manager's state-change event, and UpdateInfo redraws the panel on each change. TwitterPinClick
 * sends the typed PIN to the manager and updates the panel in its callback. AutoStartLogin sets
 * mini mode, in which UpdateInfo does nothing and the share dialog's login panel is shown and
 * hidden instead. Callbacks check the "DEST" tag, set in OnDestroy, so they skip work once the
 * object is being destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

public class IgOptionsTwitter : MonoBehaviour
{
    private bool  wasStarted;
    public SpriteText twitter_name;

    [LocalizationField("OptionsTwitterMessage")]
    public IgLocalized twitter_message;

    public PackedSprite twitter_wait;
    public IgGUIInputHelper twitter_pin_btn;
    public UITextField twitter_pin_field;
    public GameObject twitter_pin_elements;

    private bool miniMode = false;

    // Use this for initialization
    void Start()
    {
        // Guards the subscriptions below so they are added only once.
        if (this.wasStarted)
            return;
        this.wasStarted = true;

        SetTwitterInfo();
    }

    void SetTwitterInfo()
    {
        SetWaiting(false);

        this.twitter_pin_btn.Clicked += TwitterPinClick;
        IgSingletonMonoBehaviourAuto<IgTwitterManager>.instance.changeTwitterState += UpdateInfo;
        // Draws the current login state at once instead of waiting for the first change event.
        UpdateInfo(ChangeStateReason.NOREASON);
    }

    void SetOptionsTwitterMessage([LocalizationTag("OptionsTwitterMessage")]IgLocalizationTag strId)
    {
        this.twitter_message.Localize(strId);
    }

    void TwitterPinClick()
    {
        // Once a login is saved, the PIN row is hidden, so a stray click is ignored.
        if (IgSingletonMonoBehaviourAuto<IgTwitterManager>.instance.WasSaveLogin)
            return;
        SetOptionsTwitterMessage(IgLocalizationTag.space);
        SetWaiting(true);
        IgSingletonMonoBehaviourAuto<IgTwitterManager>.instance.PinClick(delegate(bool success) {
            // The manager may answer after this panel is gone; Unity's overloaded == reports
            // destroyed objects as null, and the tag set in OnDestroy catches an object already
            // being torn down.
            if (this == null || gameObject == null || gameObject.tag == "DEST")
                return;

            if (success)
            {
                SetOptionsTwitterMessage(IgLocalizationTag.space);

                if (this.twitter_name)
                    this.twitter_name.Text = IgSingletonMonoBehaviourAuto<IgTwitterManager>.instance.twitter_name;
                IgGUIManager.SetEnableEZGUI(twitter_pin_elements, false);
                // In mini mode the share dialog owns the login panel, so a successful PIN closes
                // that panel.
                if (miniMode)
                {
                    IgSingletonMonoBehaviour<IgShareDialog>.i.HideLoginPanel(()=>{});
                }
            }
            else
            {
                SetOptionsTwitterMessage(IgLocTag.TWI_ERR_PIN);
            }
            SetWaiting(false);
        }, twitter_pin_field.Text);
    }


    void SetWaiting(bool en)
    {
        // The wait indicator is optional; without it both calls do nothing.
        if (!twitter_wait)
            return;
        if (en)
        {
            IgGUIManager.SetEnableEZGUI(twitter_wait.gameObject, true);
            twitter_wait.PlayAnim("sand clock");
        }
        else
        {
            IgGUIManager.SetEnableEZGUI(twitter_wait.gameObject, false);
            twitter_wait.StopAnim();
        }
    }

    void UpdateInfo(ChangeStateReason reason)
    {
        // Mini mode drives the panel from AutoStartLogin's callback, so manager state changes are
        // not drawn here.
        if (miniMode)
            return;
        if (IgSingletonMonoBehaviourAuto<IgTwitterManager>.instance.WasSaveLogin)
        {
            if (this.twitter_name)
                this.twitter_name.Text = IgSingletonMonoBehaviourAuto<IgTwitterManager>.instance.twitter_name;
            SetOptionsTwitterMessage(IgLocalizationTag.space);
        }
        else
        {
            if (this.twitter_name)
                this.twitter_name.Text = string.Empty;
            SetOptionsTwitterMessage(IgLocTag.TWI_TYPEPIN);
        }

        // The PIN row shows only while this object is active and no login is saved.
        IgGUIManager.SetEnableEZGUI(twitter_pin_elements,
            Util.IsActiveSafe(this.gameObject) && !IgSingletonMonoBehaviourAuto<IgTwitterManager>.instance.WasSaveLogin);
    }

    void OnEnable()
    {
        // Refreshes PIN row visibility and clears any earlier PIN each time the panel is shown;
        // the caret fade runs only while the panel is enabled.
        IgGUIManager.SetEnableEZGUI(twitter_pin_elements, !IgSingletonMonoBehaviourAuto<IgTwitterManager>.instance.WasSaveLogin);
        this.twitter_pin_field.Text = string.Empty;
        StartCoroutine("ColorCaret");
    }

    void OnDisable()
    {
        StopCoroutine("ColorCaret");
    }

    void OnDestroy()
    {
        // Unsubscribes only when the manager singleton reports it is instantiated.
        if (IgSingletonMonoBehaviourAuto<IgTwitterManager>.isInstantiated)
            IgSingletonMonoBehaviourAuto<IgTwitterManager>.instance.changeTwitterState -= UpdateInfo;
        // Tag read by the pending callbacks above so they return early.
        if (Application.isPlaying)
            gameObject.tag = "DEST";
    }

    void AutoStartLogin()
    {
        miniMode = true;

        IgSingletonMonoBehaviourAuto<IgTwitterManager>.instance.Login(delegate (bool success)
        {
            if (this == null || gameObject == null || gameObject.tag == "DEST")
                return;
            // The login panel is shown on either outcome: with the PIN prompt on success, or with
            // a connect error that DelayedHidePanel later closes.
            IgSingletonMonoBehaviour<IgShareDialog>.i.ShowLoginPanel(() => { });
            if (success)
            {
                IgGUIManager.SetEnableEZGUI(twitter_pin_elements, true);
                SetOptionsTwitterMessage(IgLocTag.TWI_TYPEPIN);
            }
            else
            {
                IgGUIManager.SetEnableEZGUI(twitter_pin_elements, false);
                SetOptionsTwitterMessage(IgLocTag.TWI_ERR_CONNECT);
                StartCoroutine(DelayedHidePanel());
            }
        });
    }

    /// <summary>
    /// Hides the login panel after about five seconds in which the manager is not waiting; each
    /// pass while it is waiting resets the timer to zero.
    /// </summary>
    IEnumerator<object> DelayedHidePanel()
    {
        StopCoroutine("ColorCaret");
        float timer = 0;
        while (true)
        {
            if (IgSingletonMonoBehaviourAuto<IgTwitterManager>.instance.isWaiting)
            {
                timer = 0;
                yield return null;
            }
            // Counts in 0.1 s steps, so the loop ends once the running total passes 5.
            float t = 0.1f;
            yield return new WaitForSeconds(t);
            timer += t;
            if (timer > 5)
                break;
        }
        IgSingletonMonoBehaviour<IgShareDialog>.i.HideLoginPanel(() => { });
    }

    /// <summary>
    /// Waits until the PIN field's caret is visible, then pulses its alpha down to 0 and back up to
    /// 1 by 0.02 per frame. Starting from alpha 1, that is 50 frames down and 50 up.
    /// </summary>
    IEnumerator<object> ColorCaret()
    {
        #region wait while twitter_pin_field not visible
        while (true)
        {
            var caret = twitter_pin_field.GetCaret();
            if (caret != null && caret.visible)
                break;
            yield return null;
        }
        #endregion

        yield return null;
        var alpha = twitter_pin_field.color.a;
        var ready = false;
        while (true)
        {
            var caret = twitter_pin_field.GetCaret();
            if (caret != null)
            {
                if (ready)
                {
                    alpha = Mathf.Min(1, alpha + 0.02f);
                }
                else
                {
                    alpha = Mathf.Max(0, alpha - 0.02f);
                }
                // Direction flips at each end; Approximately absorbs float drift from repeated
                // 0.02 steps.
                if (ready && Mathf.Approximately(alpha, 1))
                {
                    ready = false;
                }

                if (!ready && Mathf.Approximately(alpha, 0))
                {
                    ready = true;
                }
                // Keeps the caret no more opaque than the field itself.
                alpha = Mathf.Min(twitter_pin_field.color.a, alpha);
                caret.SetColor(new Color(1, 1, 1, alpha));
            }

            yield return null;
        }
    }
}
