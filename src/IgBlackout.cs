using UnityEngine;

/// <summary>
/// Fade overlay singleton; Complite reports true after bring-in and false after dismissal.
/// </summary>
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
  if (!shown) {
    panel.BringIn();
    // Each Show adds a new handler to onBroughtIn, and earlier ones are never removed.
    panel.onBroughtIn += () => {
      shown = true;
      if (Complite != null) {
        Complite(true);
      }
    };
  }
}

public void ShowImmediate() {
  if (!shown) {
    panel.BringInImmediate();
    // No Complite call here, since the panel is shown at once.
    shown = true;
  }
}

public void Hide() {
  if (shown) {
    panel.Dismiss();
    panel.onDismissed += () => {
      shown = false;
      if (Complite != null) {
        Complite(false);
      }
    };
  }
}

}
