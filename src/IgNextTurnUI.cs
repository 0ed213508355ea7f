/*
 * Runs the next-turn button as a two-step control: the first tap opens a confirmation, and a
 * second tap runs the action. Opening the confirmation plays an animation, shows the background
 * overlay, hooks the back press and may bring in a speech balloon. A background tap or a back
 * press cancels through HideConfirmationReject. Any number of callers can disable the button
 * independently through a shared locker, and the sandclock uses this same mechanism.
 */
using UnityEngine;
using System;

public class IgNextTurnUI : MonoBehaviour {
	
	public enum State {
		Normal,
		Confirmation
	}
	
	public UIButton button;
	public PackedSprite sandClock;
	public GameObject confirmation;
	
	public UIPanel balloon;
	public IgGUIInputHelper balloonInput;
	
	[HideInInspector]
	public Action action;
	[HideInInspector]
	public Action balloonAction;
	
	/// <summary>
	/// Tap switches on this value: in Normal it opens the confirmation, and in Confirmation it runs
	/// the action and closes it.
	/// </summary>
	State state = State.Normal;
	
    /// <summary>
    /// Each caller passes itself as the key. Tap ignores input while this locker evaluates to true.
    /// </summary>
    IgLocker disabled = new IgLocker();
	
	void Awake() {
		button.AddInputDelegate(OnTap);
		
		if(balloon != null) {
			balloon.DismissImmediate();
		}
	}
	
	public State CurrentState {
		get {
			return state;
		}
	}
	
    public void Enable(object disabler) {
        // The button goes back to NORMAL only when Unlock reports true for this disabler.
        if (disabled.Unlock(disabler)) {
            button.SetControlState(UIButton.CONTROL_STATE.NORMAL);
        }
    }
    public void Disable(object disabler) {
        if (disabled.Lock(disabler)) {
            button.SetControlState(UIButton.CONTROL_STATE.DISABLED);
        }
    }
	
	public void OnHide() {
		// Moves every enabled animation state to its last frame and samples it, so the final pose
		// is applied before the animation is stopped and rewound.
		foreach(AnimationState s in animation) {
			if(s.enabled) {
				s.normalizedTime = 1;
			}
		}
		
		animation.Sample();
		animation.Stop();
		animation.Rewind();
		
		animation.enabled = false;
		animation.enabled = true;
	}
	
	public void StartSandclock() {
		if(sandClock != null) {
			// loopCycles -1 keeps the first animation looping. The button is then disabled with
			// this component as the key, which StopSandclock's Enable(this) releases.
			sandClock.animations[0].loopCycles = -1;
			sandClock.PlayAnim(0);
		}
        Disable(this);
	}
	
	public void StopSandclock() {
		if(sandClock != null) {
			sandClock.animations[0].loopCycles = 0;
		}
        Enable(this);
	}
	
	public void ShowConfirmation() {
        // The guard turns repeat calls into no-ops, so the back-press handler is attached only
        // once for each open confirmation.
        if (state != State.Confirmation) {
        
			// If allies still have action points, a warning is shown; otherwise any current
			// next-turn notification is hidden.
			if(IgSingletonMonoBehaviour<IgCombat>.i.AllyHaveActionPoints()) {
				IgSingletonMonoBehaviour<IgCombatUI>.i.NextTurnNotification.ShowNextTurnNotification(IgLocTag.MESS_STILL_HAVE_ACTION_POINTS);
			} else {
				IgSingletonMonoBehaviour<IgCombatUI>.i.NextTurnNotification.Hide();
			}
			
            animation.Play("confirmation");
            state = State.Confirmation;			
			
			// A background tap and a back press both go to HideConfirmationReject.
			IgSingletonMonoBehaviour<IgBackground>.i.Show(this, HideConfirmationReject);
			IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack += HideConfirmationReject;
			
			// The balloon is used only when balloonAction is set, and HideConfirmation checks the
			// same condition before it clears the input and dismisses the balloon.
			if(balloonAction != null) {
				if(balloon != null) {
					balloon.BringIn();
					IgLocalized bbl = balloon.GetComponentInChildren<IgLocalized>();
					if(bbl != null) {
						bbl.Localize();
					}
					var sb = balloon.GetComponentIfExist<IgSpeechBalloon>();
					if(sb != null) {
						sb.text = sb.text; // Force refresh text (even if it is the same)
					}
				}
				if(balloonInput != null) {
					balloonInput.SetClickedAction(balloonAction);
				}
			}
		}
    }
	
	/// <summary>
	/// The reject path closes the confirmation and restarts the wait-for-end-turn notification. The
	/// confirm path in Tap only calls HideConfirmation.
	/// </summary>
	void HideConfirmationReject() {
		HideConfirmation();
		IgSingletonMonoBehaviour<IgCombatUI>.i.NextTurnNotification.StartWaitForEndTurnNotification();
	}
	
    public void HideConfirmation() {
        if (state != State.Normal) {
            // Removes the handler that ShowConfirmation attached; the state guard keeps additions
            // and removals paired.
            IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack -= HideConfirmationReject;
			IgSingletonMonoBehaviour<IgCombatUI>.i.NextTurnNotification.Hide();
			
            animation.Play("hideConfirmation");
            state = State.Normal;			
			
            IgSingletonMonoBehaviour<IgBackground>.i.Hide(this);
			
			if(balloonAction != null) {
				if(balloonInput != null) {
					balloonInput.SetClickedAction(null);
				}
				if(balloon != null) {
					balloon.Dismiss();
				}
			}
        }
    }
    void OnTap(ref POINTER_INFO ptr) {
        // Ignores a pointer event that ends over a different object than the one pressed.
        if (ptr.targetObj != ptr.pressObject) {
            return;
        }
        if (ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE || ptr.evt == POINTER_INFO.INPUT_EVENT.TAP) {
            Tap();
        }
    }

    public void Tap() {
        // Checks run in order: the disable lock, then the tutorial block, then the state switch.
        if (disabled) return;

		if(IgTutorialHacks.blockNextTurn) {
			IgTutorialHacks.TryBlocked();
			return;
		}
		
        switch (state) {
            case State.Normal:
                ShowConfirmation();
                break;
            case State.Confirmation:
                if (action != null) {
                    // The action runs before the confirmation is hidden.
                    action();
                }
                HideConfirmation();
                break;
        }
    }

    void OnDestroy() {
        // The back handler is attached only while the confirmation is open, so it is removed only
        // in that state and only if the manager still exists.
        if (IgSingletonMonoBehaviour<IgGUIManager>.isInstantiated
			&& state != State.Normal) {
			IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack -= HideConfirmationReject;
        }
    }
}
