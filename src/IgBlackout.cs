/*
 * Wraps a panel so that shown turns true or false only when its bring-in or dismiss transition
 * finishes, and reports that moment through Complite(true) or Complite(false). ShowImmediate sets
 * shown at once and does not call Complite.
 */
using UnityEngine;

public class IgBlackout : IgSingletonMonoBehaviour<IgBlackout> {

[HideInInspector] public UIPanelBase panel;

public delegate void CompliteDelegate(bool shown);
public CompliteDelegate Complite;

public bool shown { get; private set; }

public override bool Awake()
{
  if (!base.Awake()) {
    return false;
  }

  panel = GetComponent<UIPanelBase>();

  return true;
}

public void Show() {
  // shown stays false until the transition ends, so calling Show again before then calls BringIn
  // again.
  if (!shown) {
    panel.BringIn();
    // A single handler is kept on onBroughtIn; any earlier one is removed first.
    panel.onBroughtIn -= OnPanelBroughtIn;
    panel.onBroughtIn += OnPanelBroughtIn;
  }
}

public void ShowImmediate() {
  if (!shown) {
    panel.BringInImmediate();
    shown = true;
  }
}

public void Hide() {
  if (shown) {
    panel.Dismiss();
    panel.onDismissed -= OnPanelDismissed;
    panel.onDismissed += OnPanelDismissed;
  }
}

private void OnPanelBroughtIn() {
  shown = true;
  if (Complite != null) {
    Complite(true);
  }
}

private void OnPanelDismissed() {
  shown = false;
  if (Complite != null) {
    Complite(false);
  }
}

}
