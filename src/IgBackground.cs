/*
 * Shows one shared backdrop panel behind a stack of interfaces. Show pushes an interface with its
 * tap action, brings the panel in on the first push and moves the backdrop offzetZ beyond that
 * interface's z. Hide removes the entry and either re-places the backdrop behind the new top or
 * dismisses it after 0.05 s, a delay a new Show cancels. A tap runs only the top entry's action;
 * entries hold weak references.
 */
using System;

using UnityEngine;

public class IgBackground : IgSingletonMonoBehaviour<IgBackground> {
  public bool isShown {
    get { return shown; }
  }

  private UIPanelBase panel;
  private ControlBase control;

  private bool shown;
  private Iface[] ifaces = new Iface[0];

  public float offzetZ = 0.5f;

  public override bool Awake() {
    if (!base.Awake()) {
      return false;
    }

    panel = GetComponent<UIPanelBase>();
    control = GetComponent<ControlBase>();
    control.AddInputDelegate(InputDelegate);

    Util.DontDestroyOnLoad(gameObject);

    return true;
  }

  public void Show(UnityEngine.Object iface, System.Action action) {
    CancelInvoke("DealyedHide");

    if (!shown) {
      panel.BringIn();
    }

    shown = true;
    IgUtils.ArrayAppend(ref ifaces, new Iface { iface = new WeakReference(iface), action = action });

    SetupZ(iface);
  }

  public void Hide(UnityEngine.Object iface) {
    for (int i = 0; i < ifaces.Length; ++i) {
      // Only the first matching entry is removed; an interface shown twice needs two Hide calls.
      if ((UnityEngine.Object)ifaces[i].iface.Target == iface) {
        IgUtils.ArrayRemoveAt(ref ifaces, i);
        break;
      }
    }

    if (ifaces.Length == 0) {
      if (shown) {
        Invoke("DealyedHide", 0.05f);
      }
    } else {
      SetupZ((UnityEngine.Object)ifaces[ifaces.Length - 1].iface.Target);
    }
  }

  private void DealyedHide() {
    panel.Dismiss();
    shown = false;
  }

  private void SetupZ(UnityEngine.Object iface) {
    if (iface == null) {
      return;
    }

    Vector3 pos = transform.position;
    if (iface is Component) {
      pos.z = ((Component)iface).transform.position.z;
    }
    else
    if (iface is GameObject) {
      pos.z = ((GameObject)iface).transform.position.z;
    }
    else {
      return;
    }
    // Example: an interface at z 2 puts the backdrop at z 2.5.
    pos.z += offzetZ;

    transform.position = pos;
  }

  private void InputDelegate(ref POINTER_INFO ptr) {
    switch (ptr.evt) {
      case POINTER_INFO.INPUT_EVENT.TAP: {
        if (ifaces.Length > 0 && ifaces[ifaces.Length - 1].action != null) {
          ifaces[ifaces.Length - 1].action();
        }
        break;
      }
    }
  }

  private class Iface {
    public WeakReference iface;
    public Action action;
  }
}
