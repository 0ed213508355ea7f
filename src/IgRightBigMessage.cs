/*
 * A modal yes/no message box on a panel, behind a full-screen blocking panel. Start wires both no
 * buttons and a tap on the blocking panel to the "no" path, then hides everything at once.
 * ShowRightBigMessage sets the localized title and text, shows the panels, and picks which buttons
 * appear from the callbacks it was given. Either answer hides the panels and runs its callback
 * only after the main panel's dismissal completes.
 */
using UnityEngine;

public partial class IgRightBigMessage : MonoBehaviour
{
    public UIPanel parentPanel;

    public IgGUIInputHelper yesBtn;
    public IgGUIInputHelper noBtn;
    public IgGUIInputHelper noBtnBig;
    public IgFullscreenPanel blockPanel;

    [LocalizationField("RightBigMessageText")]
    public IgLocalized message;

    [LocalizationField("RightBigMessageTitle")]
    public IgLocalized title;

    private bool isShow;
    public bool IsShow { get { return isShow; } }
    private bool wasStarted = false;

    private System.Action onYes;
    private System.Action onNo;

    void Start()
    {
        if (wasStarted)
            return;
        wasStarted = true;

        yesBtn.Clicked += OnYesInput;
        noBtn.Clicked += OnNoInput;
        noBtnBig.Clicked += OnNoInput;
        // A tap outside the dialog, on the blocking panel, counts as "no".
        this.blockPanel.AddInputDelegate((ref POINTER_INFO ptr) =>
        {
            if (ptr.evt != POINTER_INFO.INPUT_EVENT.TAP)
                return;
            OnNoInput();
        });

        this.parentPanel.DismissImmediate();
        this.blockPanel.DismissImmediate();
    }

    public void ShowRightBigMessage([LocalizationTag("RightBigMessageTitle")]IgLocalizationTag title_tag, [LocalizationTag("RightBigMessageText")]IgLocalizationTag message_tag, System.Action _onYes, System.Action _onNo)
    {
        // Lets the dialog be shown before Unity has called Start, so the buttons are wired first.
        if (!wasStarted)
            Start();
        isShow = true;

        this.message.Localize(message_tag);
        this.title.Localize(title_tag);
        this.blockPanel.BringInImmediate();
        this.parentPanel.BringIn();
        // Buttons follow the callbacks: both given shows yes and the small no; only onNo shows the
        // big no alone; only onYes shows yes alone.
        IgGUIManager.SetEnableEZGUI(this.yesBtn.gameObject, _onYes != null, true);

        IgGUIManager.SetEnableEZGUI(this.noBtn.gameObject, _onNo != null && _onYes != null, true);
        IgGUIManager.SetEnableEZGUI(this.noBtnBig.gameObject, _onNo != null && _onYes == null, true);
        this.onYes = _onYes;
        this.onNo = _onNo;

    }

    private void OnYesInput()
    {
        // The callback runs once the animated dismissal of the main panel completes, and is then
        // cleared.
        if (onYes != null)
            this.parentPanel.onDismissed += () => { onYes(); onYes = null;};
        Hide();
    }

    private void OnNoInput()
    {
        if (onNo != null)
            this.parentPanel.onDismissed += () =>{ onNo(); onNo = null;};
        Hide();
    }

    public void Hide()
    {
        isShow = false;
        // The blocking panel disappears at once while the main panel animates out.
        this.blockPanel.DismissImmediate();
        this.parentPanel.Dismiss();
    }
}
