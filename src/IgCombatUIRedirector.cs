/*
 * Hooks each configured sprite control so that a completed tap or release on it plays an optional
 * click sound and then calls a named method on IgCombatUI.instance through SendMessage.
 */
using UnityEngine;
using System;

public class IgCombatUIRedirector : MonoBehaviour {

	[Serializable]
	public class Redirect {
		public AutoSpriteControlBase control;
		public string method;
		public IgGUIManager.CLICKS sound;
	}

	public Redirect[] redirects = new Redirect[0];

	void Awake() {
		foreach(Redirect r in redirects) {
			MakeRedirect(r);
		}
	}
	
	void MakeRedirect(Redirect r) {	
		EZInputDelegate d = (ref POINTER_INFO p) => {
			// Ignores events where the press started on a different object than the one now
			// targeted.
			if (p.pressObject != p.targetObj) return;
	        if (p.evt == POINTER_INFO.INPUT_EVENT.TAP ||
				p.evt == POINTER_INFO.INPUT_EVENT.RELEASE) {
				if (r.sound != IgGUIManager.CLICKS.NONE && IgGUIManager.isInstantiated) {
					IgGUIManager.instance.PlaySoundClick(r.sound);
				}
				IgCombatUI.instance.SendMessage(r.method);
	        }
		};

		// A null control fails this type test, so Awake throws.
		if (r.control is AutoSpriteControlBase) {
			r.control.AddInputDelegate(d);		
		} else throw new Exception();

	}
}
