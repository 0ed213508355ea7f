using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

public class IgDialogUI : IgSingletonMonoBehaviour<IgDialogUI> {
	public IgSpeechBalloon balloon;
	public PackedSprite portrait;
	public PackedSprite radioIcon;
	public GameObject back;
	public UIPanel panel;

	private bool skip;
	private bool skipAll;
	private State state;
	
	public float delay = 0.5f;
	public float skipDelay = 0.5f;
	[HideInInspector] public bool blockInputAlways = false;
	[HideInInspector] public bool enableSkipByTap = true;
	[HideInInspector] public TapDelegate onTap;

	public delegate void TapDelegate();
	
	public bool isActive {
		get { return state != State.Hidden; }
	}

	public bool isSkipAll {
		get { return skipAll; }
	 }
	
	struct PhraseEntry {
		public string portrait;
		public string text;
		public int id;
		public bool hidePortrait;
		
		public PhraseEntry(string p, string t, bool hidePortrait) {
			portrait = p;
			text = t;
			id = 0;
			this.hidePortrait = hidePortrait;
		}
	}
	
	LinkedList<PhraseEntry> phrasesQueue = new System.Collections.Generic.LinkedList<PhraseEntry>();
	
	float time;
	int idCounter;

	enum State {
		Hidden,
		Shown,
		Delay,
		Continue
	}

	[SaveGameSerialize]
	public class WaitPhrase: CoroutineReturn {
		[DoNotSerialize] private IgDialogUI dlgMgr;
		[DoNotSerialize] private int phraseId = -1;
		
		public WaitPhrase() {
		}
		
		public WaitPhrase(int pi, IgDialogUI dm) {
			phraseId = pi;
			dlgMgr = dm;
		}
		
		public override bool finished {
			get {
				return dlgMgr == null || !dlgMgr.CheckPhrase(phraseId);
			}
		}
		
		public static WaitPhrase operator & (WaitPhrase l, WaitPhrase r) {
			// Waiting on the larger id covers both phrases, because phrases leave the queue in id
			// order.
			return new WaitPhrase(Mathf.Max(l.phraseId, r.phraseId), r.dlgMgr);
		}
	}
	
	public WaitPhrase AddPhrase(string pr, string text, bool hidePortrait) {
		WaitPhrase ret = null;
		if(IgUnitInfoLong.isInstantiated && IgUnitInfoLong.instance.IsShow) 
			IgUnitInfoLong.instance.StandartHide();
		// Each "\e" separator starts a new balloon; the returned wait is for the last piece, or
		// null when the text is empty or dialogs are being skipped.
		var texts = text.Split(new string[]{"\\e"}, System.StringSplitOptions.RemoveEmptyEntries);
		foreach(var t in texts) {
			ret = AddPhraseImpl(new PhraseEntry(pr, t.Replace('\n', ' '), hidePortrait));
		}
		return ret;
	}

	WaitPhrase AddPhraseImpl(PhraseEntry p) {
		// While skip-all is set new phrases are dropped until Clear resets it.
		if (skipAll) return null;
		p.id = ++idCounter;
		phrasesQueue.AddLast(p);
		Util.SetActiveRecursivelySafe(gameObject, true);
		IgNotificationUI.i.Disable(this);
		return new WaitPhrase(p.id, this);
	}
	
	public void Clear() {
		phrasesQueue.Clear();
		state = State.Hidden;
		time = 0;
		skipAll = false;
	}

	public bool CheckPhrase(int id) {
		// Phrase ids rise monotonically, so a wait is pending while its id lies between the first
		// and last queued ids.
		return phrasesQueue.Count > 0 && id >= phrasesQueue.First.Value.id && id <= phrasesQueue.Last.Value.id;
	}

	public void Skip() {
		if (phrasesQueue.Count > 0) {
			skip = true;
		}
	}

	public void SkipAll() {
		skipAll = true;
		Skip();
		while(phrasesQueue.Count > 1) phrasesQueue.RemoveLast();
		if (BrideRia.isInstantiated &&
			BrideRia.i.missionParams != null &&
			BrideRia.i.missionParams.mission != null) {
			IgStatistics.Event("Skip Dialogs", 
			                     "mission", BrideRia.i.missionParams.mission.ident, 
			                     "mission_uuid", BrideRia.GameUUID());
		}
	}
	
	void Start() {
		panel.DismissImmediate();
		balloon.DismissImmediate();
		portrait.AddSpriteResizedDelegate(UpdateCollider);
		portrait.GetComponent<ControlBase>().AddInputDelegate(OnTap);
		balloon.GetComponent<UIPanel>().AddInputDelegate(OnTap);
		back.GetComponent<ControlBase>().AddInputDelegate(OnTap);
		Util.SetActiveSafe(back, false);
	}

	void OnTap(ref POINTER_INFO p)
	{
		switch (p.evt){
		case POINTER_INFO.INPUT_EVENT.PRESS:
			if(enableSkipByTap) skip = true;
			if (onTap != null) {
				onTap();
			}
			break;
		}
	}
	
	/// <summary>
	/// Hidden or Continue shows the front phrase; Shown waits for a skip after skipDelay; Delay
	/// waits for the dismiss animation before dequeuing.
	/// </summary>
	void Update() {
		if (phrasesQueue.Count > 0) {
			LinkedListNode<PhraseEntry> p = phrasesQueue.First;
			if (state == State.Hidden || state == State.Continue) {
				BringIn(p.Value);
				state = State.Shown;
				
				time = 0;				
				skip = false;
			}
			else if (state == State.Shown) {
				time += IgUtils.RealTimeStep();
				
				if (skip) {
					if (time > skipDelay) {
						skip = false;
						
						// The panel closes only when the portrait is to be hidden and the next
						// phrase uses a different portrait; otherwise only the balloon closes and
						// the portrait stays.
						if(p.Value.hidePortrait
						   &&(p.Next == null || p.Next.Value.portrait != p.Value.portrait))
						{
							Dismiss();
						}
						else
						{
							balloon.Dismiss();
							if (!blockInputAlways) Util.SetActiveSafe(back, false);
						}
						state = State.Delay;
						time = 0;
					}
				}
			}
			else if (state == State.Delay) {
				time += IgUtils.RealTimeStep();
				
				if (time >= delay) {
					phrasesQueue.RemoveFirst();
					// Continue keeps the object active even if the queue has just emptied, so the
					// next added phrase shows without re-hiding.
					state = p.Value.hidePortrait ? State.Hidden : State.Continue;
				}
			}
		}
		else {
			// Leaving Continue only once a phrase is shown avoids flicker between consecutive
			// phrases.
			if (state != State.Continue) {
				IgNotificationUI.i.Enable(this);
				Util.SetActiveRecursivelySafe(gameObject, false);
			}	
		}
		
		if (IgInput.isInstantiated &&
			IgInput.i.IsEnabled &&
			enableSkipByTap &&
		    Input.GetButtonDown("End Turn"))
			skip = true;
	}
	
	void BringIn(PhraseEntry p) {		
		
		// Falls back to a generic animation when the speaker has no portrait animation.
		if(portrait.GetAnim(p.portrait) == null)
			portrait.PlayAnim("Radiocharacter");			
		else
			portrait.PlayAnim(p.portrait);
		
		radioIcon.renderer.enabled = IgNovell.instance.CheckTalkerRadio(p.portrait);
		
		balloon.text = p.text;
		
		panel.BringIn();
		balloon.BringIn();
		Util.SetActiveSafe(back, true);
		// Removing first keeps at most one subscription across repeated BringIn calls.
		IgGUIManager.i.OnPressBack -= Skip;
		IgGUIManager.i.OnPressBack += Skip;
	}
	
	
	
	public void Dismiss() {
		panel.Dismiss();
		balloon.Dismiss();
		Util.SetActiveSafe(back, false);
		IgGUIManager.i.OnPressBack -= Skip;
	}

	void UpdateCollider(float newWidth, float newHeight, SpriteRoot sprite) {
		portrait.GetComponent<IgInvisibleControl>().UpdateColliderBySprite(newWidth, newHeight, sprite);
	}

	public void ReplaceCamera(Camera cam, float offset) {
		Component[] objs = gameObject.GetComponentsInChildren(typeof(IUseCamera), true);
		if(objs != null) {
			foreach(Component c in objs)
				(c as IUseCamera).SetCamera(cam);
		}
		
		Vector3 newPos = transform.position;
		// Places the dialog at a fixed depth offset in front of the new camera.
		newPos.z = cam.transform.position.z + offset;
		transform.position = newPos;		
	}

	[LocalizationTag]
	IEnumerator LocalizationTags() {
		var field = balloon.GetTagsField("DialogPhrase", balloon.parameters, IgLocalizationFieldInfo.TagMode.Dialog);
		yield return field;
		yield return IgNovell.i.LocalizationTags(field);
	}


	public override void OnDestroy()
	{
		if (IgGUIManager.isInstantiated)
		{
			IgGUIManager.i.OnPressBack -= Skip;
		}
		base.OnDestroy();
	}
	
}
