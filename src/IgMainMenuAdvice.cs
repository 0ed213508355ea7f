/*
 * Rotates localized tips (tags MAIN_MENU_ADVICE_C_ followed by 0, 1, ...) through speech balloons,
 * switching tip and balloon every 10 seconds and paying 500 money the first time each tip is
 * tapped. adviceTap holds a tapped flag per tip index; it grows as tips first appear and is
 * cleared when the date comparison in CheckChangeDateInSession fires. Showing stops once every tip
 * is tapped or the profile refuses advice money. Update hides the tips while a message box is open
 * and restarts them afterwards.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public partial class IgMainMenuAdvice : MonoBehaviour 
{
	public IgSpeechBalloon[] ballon;
	public UIPanel moneyPanel;
	public UIPanel moneyFly;
	public ParticleSystem particle;
	public GameObject posMoneyLeft;
	public GameObject posMoneyRigth;
	
	public AudioSource soundBallon;
	public float timeDeltaSound = 0.3f;
	public AudioSource soundTap;
	public AudioSource soundMoney;
	
	private DateTimeOffset checkDateTime = DateTimeOffset.Now;
	
	bool wasStart = false;
	private const float timeDeltaChange = 10f;
	private const float timeDelayChange = 3f;
	private const string tagAdvice = "MAIN_MENU_ADVICE_C_";
	private const int amountMoney = 500;

	private int numberTag = 0;
	private int numberPos = 0;
	private float timeLastChange = 0;
	
	private List<bool> adviceTap;
	
	private bool stopShow = false;
	private int maxAdvice = 0;
	
	public bool isShow{get;private set;}
	
	private bool needShow = false;
	
	void Start()
	{
		if(wasStart) return;
		
		wasStart = true;
		
		isShow = false;
		
		adviceTap = new List<bool>();
		
		for(int i=0;i<ballon.Length;i++)
		{
			IgGUIInputHelper [] click = ballon[i].gameObject.GetComponentsInChildren<IgGUIInputHelper>(true);
			if(click != null)
			{
				for(int j=0;j<click.Length;j++)
					click[j].Clicked += Tap;
			}
		}
		
		IgGUIManager.SetStatePanels(gameObject.GetComponentsInChildren<UIPanel>(true), false, true);
		
		// Counts consecutive tags from 0: with _0 to _2 present and _3 missing, maxAdvice is 3.
		while(IgLocalization.i.IsString(new IgLocalizationTag(tagAdvice + maxAdvice.ToString())))
		{
			maxAdvice++;
		}
		
		if(maxAdvice == 0)
		{
			stopShow = true;
		}
		
		gameObject.SetActiveSafe(false);
	}
	
	public void StandartShow()
	{
		if(wasStart==false) Start();

		
		CheckChangeDateInSession();
		if(stopShow) return;
		
		gameObject.SetActiveSafe(true);
		isShow = true;
		needShow = false;
		
		timeLastChange = Time.time;
		
		numberTag = 0;
		numberPos = UnityEngine.Random.Range(0,ballon.Length);
		
		if(numberTag >= adviceTap.Count)
			adviceTap.Add(false);

		
		ballon[numberPos].SetText(IgLocalization.i.GetString(new IgLocalizationTag(tagAdvice + numberTag.ToString())));
		ballon[numberPos].BringIn();
		IgGUIManager.PlayGUIAudioSource(soundBallon);
		
		IgApp.i.onQuit += OnApplicationQuit;
	}
	
	
	void Update()
	{
		// The tips are hidden while a message box is open, but isShow and the active state are
		// restored at once so Update keeps running. needShow marks the wait, and when the box
		// closes StandartShow restarts from tip 0.
		if(isShow && !needShow && IgMessageBoxDialog.isInstantiated && IgMessageBoxDialog.instance.IsShow)
		{
			needShow = true;
			StandartHide();
			isShow = true;
			gameObject.SetActiveSafe(true);
		}
		
		if(isShow && Time.time >= timeLastChange + timeDeltaChange)
			Change();

		
		if(needShow)
		{
			if(!IgMessageBoxDialog.isInstantiated || !IgMessageBoxDialog.instance.IsShow)
			{
				needShow = false;
				
				if(isShow)
				{
					isShow = false;
					StandartShow();
				}
			}
		}
	}
	
	// A tap on the shown tip marks it as tapped, pays the advice money once for it and moves on.
	// From a change until the next balloon is brought in no tip shows, and a tap pays nothing.
	private void Tap()
	{
		if(!isShow || adviceTap[numberTag] || ballon[numberPos].panel.prevMode != UIPanelManager.SHOW_MODE.BringInForward) return;
		
		adviceTap[numberTag] = true;
		IgGUIManager.PlayGUIAudioSource(soundTap);
		IgPlayerProfile.i.AddMoney(amountMoney);
		IgPlayerProfile.i.Save();
		IgGUIManager.PlayGUIAudioSource(soundMoney);
		moneyPanel.BringIn();
		moneyFly.BringIn();
		particle.Play();
		Change();
	}
	
	private void Sound()
	{
		IgGUIManager.PlayGUIAudioSource(soundBallon);
	}
	
	/// <summary>
	/// stopShow is set when there are no tips, no profile, or a profile refusing advice money. A
	/// later date moves the checkpoint to now and clears the tap flags, so tips can pay again.
	/// </summary>
	private void CheckChangeDateInSession()
	{
		if(maxAdvice==0)
		{
			stopShow = true;
		}
		
		if(IgPlayerProfile.isInstantiated == false || IgPlayerProfile.i.AdviceCanGiveMoney() == false)
		{
			stopShow = true;
			return;
		}
		
		if(IgUtils.CompareDateTimeOffset(DateTimeOffset.Now, checkDateTime) > 0)
		{
			checkDateTime = DateTimeOffset.Now;
			adviceTap = new List<bool>();
			stopShow = false;
			
			numberTag = 0;
			numberPos = UnityEngine.Random.Range(0,ballon.Length);
			adviceTap.Add(false);
		}
	}
	
	private void Change()
	{
		if(maxAdvice == 0)
		{
			stopShow = true;
			return;
		}
		
		if(adviceTap.Count == maxAdvice)
		{
			bool b = true;
			for(int i=0;i<adviceTap.Count;i++)
			{
				if(adviceTap[i] == false)
				{
					b = false;
					break;
				}
			}
			
			if(b)
			{
				stopShow = true;
				needShow = false;
				StandartHide();
				return;
			}
		}
		
		// Once every tip has a flag, the next untapped tip is searched for after the current one,
		// then from 0: flags {T,F,T,F} with tip 3 current give tip 1. Before that, tips simply
		// advance modulo maxAdvice.
		if(adviceTap.Count == maxAdvice)
		{
			int nextUntapped = -1;
			for(int i=numberTag+1;i<maxAdvice;i++)
			{
				if(adviceTap[i] == false)
				{
					nextUntapped = i;
					break;
				}
			}
			
			if(nextUntapped == -1)
			{
				for(int i=0;i<numberTag;i++)
				{
					if(adviceTap[i] == false)
					{
						nextUntapped = i;
						break;
					}
				}
			}
			
			if(nextUntapped != -1)
				numberTag = nextUntapped;
		}
		else
			numberTag = (numberTag + 1) % maxAdvice;
		
		
		timeLastChange = Time.time;
		
		int lastpos = numberPos;
		
		if(numberTag >= adviceTap.Count)
			adviceTap.Add(false);
		
		// Range with int bounds excludes the top, so with 3 balloons and lastpos 1 it yields 0 or
		// 1, and 1 shifts to 2; the last balloon is never repeated.
		if(ballon.Length==1)
			numberPos = 0;
		else
		{
			numberPos = UnityEngine.Random.Range(0,ballon.Length-1);
			if(numberPos >= lastpos) 
				numberPos ++;
		}
		
		// The next tip shows timeDelayChange seconds after the old balloon is dismissed, unless by
		// then the tips were hidden or a message box is open.
		ballon[lastpos].Dismiss(()=>{
			Invoke("InvokeShowBullon",timeDelayChange);
		});
		

	}
	
	private void InvokeShowBullon()
	{
		if(isShow == false) return;
		if(isShow && needShow) return;
		
		ballon[numberPos].SetText(IgLocalization.i.GetString(new IgLocalizationTag(tagAdvice + numberTag.ToString())));
		ballon[numberPos].BringIn();
		soundBallon.gameObject.SetActiveSafe(true);
		Invoke("Sound", timeDeltaSound);
	}
	
	public void StandartHide()
	{
		if(isShow == false) return;
		
		gameObject.SetActiveSafe(false);
		isShow = false;

		ballon[numberPos].Dismiss();
		
		// The profile's advice time is stamped only if some tip has been tapped.
		for(int i=0;i<adviceTap.Count;i++)
		{
			if(adviceTap[i] == true)
			{
				IgPlayerProfile.i.AdviceSetTimeLastNow();
				break;
			}
		}
		
		if(IgApp.isInstantiated)
			IgApp.i.onQuit -= OnApplicationQuit;
	}
	
	
	private void OnApplicationQuit()
	{
		if(isShow == false) return;
		
		IgPlayerProfile.i.AdviceSetTimeLastNow();
		IgPlayerProfile.i.Save();
	}
	
}
