/*
 * Queues text phrases and shows them one at a time in a speech balloon, moving on after each
 * phrase's delay by tap or by Next. AddPhrase gives each phrase an increasing id and returns a
 * WaitPhrase that a coroutine can poll until that phrase leaves the queue. Update drives the state
 * machine HIDE→SHOW→WAITTAP, a tap or Next sets TONEXT, and the balloon's dismiss callback removes
 * the head and sets NEXT. BlockLock counts shown phrases and keeps the back blocker active while
 * it is positive. dismissGeneration voids dismiss callbacks still pending when Clear runs.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;


public class IgGUIDialog : IgSingletonMonoBehaviour<IgGUIDialog>
{
	public IgSpeechBalloon	balloon;
	public GameObject		back;

	private int _blockLock;
	/// <summary>
	/// ShowPhrase increments the counter; Update (on NEXT) and Clear decrement it, and the back
	/// object is active only while it is above zero.
	/// </summary>
	public int BlockLock { get { return _blockLock; } set { _blockLock = value; Util.SetActiveSafe(back, _blockLock > 0); } }

    private enum State
	{
		HIDE,
		SHOW,
		NEXT,
		TONEXT,
		WAITTAP,
	}

	private State state = State.HIDE;

	[HideInInspector]
	public System.Action	onTap;

	[HideInInspector]
	public EZInputDelegate	tapInput, input;

	private struct PhraseEntry
	{
		public	string	text;
		public	int		id;
		public	float	delay;
		
		public PhraseEntry(string t, float d)
        {
	        text = t;
			delay = d;
			id = 0;
		}
	}

	private LinkedList<PhraseEntry>		phrasesQueue = new LinkedList<PhraseEntry>();

	public GameObject tapGO;
	public IgSpeechBalloon.Parameters downPosition =
		new IgSpeechBalloon.Parameters() { 
			ballonMaxWidth = 600f, 
			ballonMinWidth = 500f, 
			ballonMinHeight = 100f, 
			ballonMaxNumberLines = 12, 
			method = IgSpeechBalloon.AnhcorMethod.BOTTOM_CENTER, 
			localPos = new Vector2( 	0f, 
										-370f
									)
		};

	public IgSpeechBalloon.Parameters centerPosition =
		new IgSpeechBalloon.Parameters() { 
			ballonMaxWidth = 600f, 
			ballonMinWidth = 500f, 
			ballonMinHeight = 100f, 
			ballonMaxNumberLines = 12, 
			method = IgSpeechBalloon.AnhcorMethod.MIDDLE_CENTER,
			localPos = new Vector2( 	0f, 
										0f
									)
		};


	private bool	_autonext = true;
	private float timer = 0f;

	public bool autonext
	{
		get { return _autonext; }
		set { 
				// The tap indicator is visible only when auto-advance is on, a tap is awaited and
				// the balloon is renderable.
				if( tapGO != null) 
				 	tapGO.SetRenderableRecursively( value && state == State.WAITTAP && renderableBallon );

				_autonext = value; 
			}
	}


	
	public void Next()
	{
		// Setting TONEXT first is required, because HidePhrase does nothing in any other state.
		if(state != State.SHOW && state != State.WAITTAP)
			return;

		state = State.TONEXT;
		_autonext = true;
		HidePhrase();
	}

	public class WaitPhrase : CoroutineReturn
	{
		int				phraseId = -1;
		IgGUIDialog		dlgMgr;

		public WaitPhrase() { }

		public WaitPhrase(int pi, IgGUIDialog dm)
		{
			phraseId = pi;
			dlgMgr = dm;
		}

		/// <summary>
		/// Ids grow by one and leave from the front, so an id inside the first..last range is still
		/// pending; an empty queue counts as finished.
		/// </summary>
		public override bool finished { get { return dlgMgr == null || !dlgMgr.CheckPhrase(phraseId); } }

		public static WaitPhrase operator &(WaitPhrase l, WaitPhrase r)
		{
			// Phrases leave in order, so waiting on the larger id also covers the smaller one.
			return new WaitPhrase(Mathf.Max(l.phraseId, r.phraseId), r.dlgMgr);
		}
	}

	int				idCounter = 0;

	
	public WaitPhrase AddPhrase(string text, float delay)
	{
		WaitPhrase wp = null;
		// The separator is a literal backslash followed by 'e': "Hi\\eBye" queues two phrases. The
		// result is the WaitPhrase of the last piece, or null if no piece remains.
		string[] list = text.Split(new string[] { "\\e" }, StringSplitOptions.RemoveEmptyEntries);
		foreach( string s in list)
			wp = AddPhraseImpl( new PhraseEntry(s.Replace( '\n', ' ' ), delay) );

		return wp;
	}

	WaitPhrase AddPhraseImpl(PhraseEntry p)
	{		
		// The pre-increment makes the first id 1.
		p.id = ++idCounter;

        phrasesQueue.AddLast(p);

		Util.SetActiveRecursivelySafe( balloon.gameObject, true);

		if( IgSingletonMonoBehaviour<IgNotificationUI>.isInstantiated)
			IgSingletonMonoBehaviour<IgNotificationUI>.i.Disable(this);
		
        return new WaitPhrase(p.id, this);
	}

	public void Clear()
	{
		phrasesQueue.Clear();
		// While a phrase is up, this voids its pending dismiss callback and releases its
		// BlockLock.
		if(state != State.HIDE)
		{
			dismissGeneration++;
			BlockLock--;
		}
		state = State.HIDE;
	}

	public bool CheckPhrase(int id)
	{
		if(phrasesQueue.Count == 0)
			return false;
        return id >= phrasesQueue.First.Value.id && id <= phrasesQueue.Last.Value.id;
	}


	bool wasStarted = false;

	int dismissGeneration = 0;

	void Start()
	{
		if(wasStarted)
			return;

		wasStarted = true;

		// Taps on both the balloon and the back blocker reach OnTap.
		balloon.GetComponent<UIPanel>().AddInputDelegate(OnTap);
		balloon.DismissImmediate();
			
		back.GetComponent<ControlBase>().AddInputDelegate(OnTap);
		
		BlockLock = 0;
		
		if( tapGO != null)
    		tapGO.SetRenderableRecursively(false);
	}
	

	void OnTap(ref POINTER_INFO ptr) 
	{
		// input sees every pointer event; onTap and tapInput run only for taps accepted while
		// waiting.
		if( input != null)
			input(ref ptr);
		
		if (ptr.evt != POINTER_INFO.INPUT_EVENT.TAP)
        	return;
		
		if (state != State.WAITTAP)
		    return;

		if(phrasesQueue.Count == 0)
			return;
		
		// With autonext off, the tap is reported but the dialog stays until Next is called.
		if(autonext)
		{
			state = State.TONEXT;
			HidePhrase();
		}

		if (onTap != null)
			onTap();

		if (tapInput != null)
			tapInput(ref ptr);
	}
	
    void Update()
    {
		if(phrasesQueue.Count > 0)
		{
			var p = phrasesQueue.First;
			
			if(state == State.HIDE || state == State.NEXT)
			{
			 	ShowPhrase(p.Value);
				
				// ShowPhrase has just incremented, so this decrement keeps the count at one
				// between phrases and the back blocker never turns off.
				if(state == State.NEXT)
					BlockLock--;
				
			 	state = State.SHOW;

				if( tapGO != null)  
					tapGO.SetRenderableRecursively(false);
			    timer = 0f;
			}
			
			if(state == State.SHOW)
			{
				// With delay 2, timer adds real-time steps each frame until it reaches 2, then the
				// dialog waits for a tap.
				if(timer < p.Value.delay)
					timer += IgUtils.RealTimeStep();
				else
				{
					if( tapGO != null)
    					tapGO.SetRenderableRecursively(autonext && renderableBallon);
				        state = State.WAITTAP;
				}
			}
		}
		else if(state == State.NEXT)
		{
			// The last phrase is gone: notifications come back, the lock is released and the
			// balloon is deactivated.
			if( IgSingletonMonoBehaviour<IgNotificationUI>.isInstantiated)
				IgSingletonMonoBehaviour<IgNotificationUI>.i.Enable(this);
			
			BlockLock--;
			Util.SetActiveRecursivelySafe(balloon.gameObject,false);
		
			state = State.HIDE;
		}
	}
	
	void ShowPhrase(PhraseEntry p)
	{
		balloon.text = p.text;
		balloon.BringIn();
		BlockLock++;
	}
	
	void HidePhrase()
	{
		if(state != State.TONEXT)
			return;
		
		// The generation is captured so a callback that arrives after Clear leaves the state and
		// queue alone.
		int gen = dismissGeneration;
		balloon.Dismiss(()=>
		{ 
			if(gen != dismissGeneration)
				return;
			state = State.NEXT; 
			phrasesQueue.RemoveFirst(); 
		});
	}

	public void ReplaceCamera( Camera cam, float offset)
	{
		// Inactive children are included, and every IUseCamera gets the new camera. The dialog is
		// then placed offset units along z from it.
		var elements = gameObject.GetComponentsInChildren( typeof(IUseCamera), true);

		if( elements != null)
		{
			foreach( var e in elements)
				((e as IUseCamera)).SetCamera(cam);
		}

		var newPosition = transform.position;

		newPosition.z = cam.transform.position.z + offset;

		transform.position = newPosition;
	}

	bool	renderableBallon = true;
	public void SetRenderable(bool en)
	{
		// The flag also feeds the tap indicator's visibility in autonext and Update.
		renderableBallon = en;

		balloon.gameObject.SetRenderableRecursively(en);
	}


	[LocalizationTag]
	IEnumerator LocalizationTags()
	{
		yield return balloon.GetTagsField( "GuideDialogDown", downPosition, IgLocalizationFieldInfo.TagMode.Dialog);
		yield return balloon.GetTagsField( "GuideDialogOneDown", downPosition, IgLocalizationFieldInfo.TagMode.DialogOne);
		yield return balloon.GetTagsField( "GuideDialogCenter", centerPosition, IgLocalizationFieldInfo.TagMode.Dialog);
		yield return balloon.GetTagsField( "GuideDialogLocal1", IgGuideDialog.localPosition1, IgLocalizationFieldInfo.TagMode.Dialog);
		yield return balloon.GetTagsField( "GuideDialogLocal2", IgGuideDialog.localPosition2, IgLocalizationFieldInfo.TagMode.Dialog);
		yield return balloon.GetTagsField( "GuideDialogLocal3", IgGuideDialog.localPosition3, IgLocalizationFieldInfo.TagMode.Dialog);
	}
}
