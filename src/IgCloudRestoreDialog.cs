/*
 * Modal dialog for cloud-save choices, a denial notice and a data error. Each Show method sets the
 * message, stores callbacks, pauses the game through BrideRia and brings the panel in; once it is
 * in, its camera is registered with UIManager. A button dismisses the panel and runs its stored
 * callback once; 0.5 s after dismissal ends, the game is unpaused, the camera removed and
 * activated cleared. isAvailable reports whether a new dialog can be shown now.
 */
using System.Collections;
using System;

using UnityEngine;

public class IgCloudRestoreDialog : IgSingletonMonoBehaviour<IgCloudRestoreDialog>
{
  public UIPanel panel;
  public Camera cameraUI;
  public IgLocalized text;

  private bool activated = false;


  //// On cloud data
  public IgLocalized  onRestoreText;
  public IgLocalized  onReplaceText;
  public GameObject   onRestoreObject;
  public GameObject   onReplaceObject;


  private Action onRestore;
  private Action onReplace;


  /// <summary>
  /// False while the panel is active, mid-transition, still in the post-dismiss delay (activated),
  /// or while the loading UI is up.
  /// </summary>
  public static bool isAvailable {
    get {
      if (!isInstantiated) {
        return false;
      }

      if (i.panel == null) {
        return false;
      }

      if (i.text == null) {
        return false;
      }

      if (i.panel.IsTransitioning) {
        return false;
      }

      if (Util.IsActiveSafe(i.panel.gameObject)) return false;

      if (i.activated) {
        return false;
      }

      if (IgLoadingUI.isInstantiated && IgLoadingUI.i.isActive) {
        return false;
      }

      return true;
    }
  }


  public void Show(IgLocalizationTag text, Action onRestore, Action onReplace) {
    activated = true;
    this.text.Localize(text);

    this.onRestore = onRestore;
    this.onReplace = onReplace;

    if (BrideRia.isInstantiated) {
      BrideRia.i.pause += this;
    }

    // Each Show adds IntOnBringIn once; any earlier subscription is removed first.
    panel.onBringIn -= IntOnBringIn;
    panel.onBringIn += IntOnBringIn;
    panel.BringIn();

    onRestoreText.Localize(IgLocTag.GUI_RESTORE_FROM_CLOUD);
    Util.SetActiveRecursivelySafe(onRestoreObject, true);
    onReplaceText.Localize(IgLocTag.GUI_CLOUD_REPLACE);
    Util.SetActiveRecursivelySafe(onReplaceObject, true);
    
    if (IgGUIManager.isInstantiated) {
      IgGUIManager.instance.PlaySoundClick(IgGUIManager.CLICKS.CLICK3);
    }

    Debug.Log("IgCloudRestoreDialog.Show");
  }

  /// <summary>
  /// Single-button form: onOK is wired to the restore button, relabelled Continue, and the replace
  /// button is hidden.
  /// </summary>
  public void ShowDeny(Action onOK) {
    activated = true;
    text.Localize(IgLocTag.GUI_SYNC_ICLOUD_DENY);
    
    onRestore = onOK;
    onReplace = null;
    
    if (BrideRia.isInstantiated) {
      BrideRia.i.pause += this;
    }

    panel.onBringIn -= IntOnBringIn;
    panel.onBringIn += IntOnBringIn;
    panel.BringIn();

    onRestoreText.Localize(IgLocTag.GUI_CONTINUE);
    Util.SetActiveRecursivelySafe(onRestoreObject, true);

    Util.SetActiveRecursivelySafe(onReplaceObject, false);

    if (IgGUIManager.isInstantiated) {
      IgGUIManager.instance.PlaySoundClick(IgGUIManager.CLICKS.CLICK3);
    }

    Debug.Log("IgCloudRestoreDialog.ShowDeny");
  }


  public void ShowError(Action onOK)
  {
    activated = true;
    text.Localize(IgLocTag.GUI_ERORR_GAME_DATA);
    
    onRestore = onOK;
    onReplace = null;
    
    if (BrideRia.isInstantiated) {
      BrideRia.i.pause += this;
    }

    panel.onBringIn -= IntOnBringIn;
    panel.onBringIn += IntOnBringIn;
    panel.BringIn();

    onRestoreText.Localize(IgLocTag.GUI_CONTINUE);
    Util.SetActiveRecursivelySafe(onRestoreObject, true);

    Util.SetActiveRecursivelySafe(onReplaceObject, false);

    if (IgGUIManager.isInstantiated) {
      IgGUIManager.instance.PlaySoundClick(IgGUIManager.CLICKS.CLICK3);
    }

    Debug.Log("IgCloudRestoreDialog.ShowError");
  }


  public void OnRestore() {
    panel.onDismissed -= IntOnDismissed;
    panel.onDismissed += IntOnDismissed;
    panel.Dismiss();

    // The callback runs as soon as the button is pressed, before the dismissal finishes, and is
    // cleared so a second press does nothing.
    if (onRestore != null) {
      onRestore.Invoke();
      onRestore = null;
    }
  }

  public void OnReplace() {
    panel.onDismissed -= IntOnDismissed;
    panel.onDismissed += IntOnDismissed;
    panel.Dismiss();

    if (onReplace != null) {
      onReplace.Invoke();
      onReplace = null;
    }
  }

  private void IntOnBringIn() {
    UIManager.instance.AddCamera(cameraUI, (LayerMask)cameraUI.cullingMask, float.PositiveInfinity, 0);
    UIManager.instance.AddExplicitCamera(cameraUI);
  }

  private void IntOnDismissed() {
    // Unpausing and camera removal are delayed 0.5 s after dismissal finishes.
    Invoke("OnDismissedImpl", 0.5f);
  }

  private void OnDismissedImpl()
  {
    if (BrideRia.isInstantiated) {
      BrideRia.i.pause -= this;
    }

    Debug.Log("IgCloudRestoreDialog.Dismissed");

    UIManager.instance.RemoveExplicitCamera(cameraUI);
    UIManager.instance.RemoveCamera(cameraUI);

    activated = false;
  }


  /// <summary>
  /// Pairs two sync tags with the text label; the method is not called in this class and is marked
  /// with the LocalizationTag attribute.
  /// </summary>
  [LocalizationTag]
  private IEnumerator LocalizationTags() {
    yield return new IgLocalizationTagInfo(IgLocTag.GUI_SYNC_ICLOUD, text);
    yield return new IgLocalizationTagInfo(IgLocTag.GUI_SYNC_ICLOUD_ABORT, text);
  }
}
