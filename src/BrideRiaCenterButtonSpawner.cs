/*
 * Button that opens either the achievements or the leaderboard of the service from IgSteam.i,
 * logging in first when needed. A click while logged out starts the icon animation and a timeout
 * coroutine, then calls Login with AfterLogin. Success runs the one-shot aftLogin action and opens
 * the chosen UI. A failed login callback, a timeout, or a false return from the service goes to
 * FaildConnecting, which shows an error banner and stops the icon. The shared waitingFaild flag
 * marks a pending attempt: it blocks clicks and keeps FaildConnecting from acting twice.
 */
using System;
using System.Collections;
using UnityEngine;

public class BrideRiaCenterButtonSpawner : IgIUIObjectSpawner
{
	public enum State
	{
		LEADERBOARD,
		ACHIEVEMENTS
	}

	private bool wasStarted;

	public State state = State.ACHIEVEMENTS;

	private PackedSprite icon;

	/// <summary>
	/// True while an attempt is pending; FaildConnecting acts only when it is set, so a timeout
	/// that follows a failure callback shows no second banner.
	/// </summary>
	private bool waitingFaild;

	public float waitingFaildTime = 3f;

	/// <summary>
	/// Run once after a successful login, then set to null.
	/// </summary>
	public Action aftLogin;

	[LocalizationTag]
	public string err_mess_tag = IgLocTag.GC_ERR_MESS_TEXT.tag;

	[LocalizationTag]
	public string err_mess_title = IgLocTag.GC_ERR_MESS_TITLE.tag;

	[LocalizationTag]
	public string err_netw_title = IgLocTag.GUI_NOINTERNET_TITLE.tag;

	[LocalizationTag]
	public string err_netw_message = IgLocTag.GUI_NOINTERNET_MESSAGE.tag;

	private IgSocialGameService getService
	{
		get
		{
			return IgSteam.i;
		}
	}

	private void Start()
	{
		if (!wasStarted)
		{
			wasStarted = true;
			// Passing true includes inactive children; the first PackedSprite becomes the icon, or
			// null if there is none.
			PackedSprite[] componentsInChildren = base.gameObject.GetComponentsInChildren<PackedSprite>(true);
			icon = ((componentsInChildren.Length > 0) ? componentsInChildren[0] : null);
			if (helper != null)
			{
				helper.Clicked += Click;
			}
		}
	}

	public override void InputFunction(ref POINTER_INFO ptr)
	{
		base.InputFunction(ref ptr);
	}

	private void Click()
	{
		if (waitingFaild)
		{
			return;
		}
		if (!getService.loggedIn)
		{
			StartConnectingAnimation();
			if (!getService.Login(AfterLogin))
			{
				// Set right before FaildConnecting so its guard passes and the banner is shown.
				waitingFaild = true;
				FaildConnecting();
			}
		}
		else if (state == State.ACHIEVEMENTS)
		{
			if (!getService.ShowAchievements())
			{
				waitingFaild = true;
				FaildConnecting();
			}
		}
		else if (!getService.ShowLeaderBoards())
		{
			waitingFaild = true;
			FaildConnecting();
		}
	}

	/// <summary>
	/// Called by the service when login finishes; success runs aftLogin once and then shows the
	/// chosen UI.
	/// </summary>
	private void AfterLogin(bool success)
	{
		Debug.Log("AfterLogin " + success);
		if (success)
		{
			if (aftLogin != null)
			{
				aftLogin();
				aftLogin = null;
			}
			DoneConnecting();
		}
		else
		{
			FaildConnecting();
		}
	}

	private void StartConnectingAnimation()
	{
		waitingFaild = true;
		StartCoroutine(WaitingFaild());
		if (icon != null)
		{
			icon.animation.Play();
		}
	}

	/// <summary>
	/// Clears the flag before showing the banner, so later failure paths for the same attempt do
	/// nothing.
	/// </summary>
	private void FaildConnecting()
	{
		if (waitingFaild)
		{
			waitingFaild = false;
			ShowErrorBanner();
			if (icon != null)
			{
				StartCoroutine(IgSingletonMonoBehaviour<IgGUIManager>.instance.StopAnimation(icon.animation, 1f));
			}
		}
	}

	/// <summary>
	/// Clearing the flag makes the pending WaitingFaild coroutine skip its failure path; the result
	/// of the show call is ignored here.
	/// </summary>
	private void DoneConnecting()
	{
		waitingFaild = false;
		if (icon != null)
		{
			StartCoroutine(IgSingletonMonoBehaviour<IgGUIManager>.instance.StopAnimation(icon.animation, 1f));
		}
		if (state == State.ACHIEVEMENTS)
		{
			getService.ShowAchievements();
		}
		else
		{
			getService.ShowLeaderBoards();
		}
	}

	/// <summary>
	/// Timeout: if the attempt is still pending after waitingFaildTime seconds, it is treated as
	/// failed.
	/// </summary>
	private IEnumerator WaitingFaild()
	{
		waitingFaild = true;
		yield return new WaitForSeconds(waitingFaildTime);
		if (waitingFaild)
		{
			FaildConnecting();
		}
	}

	/// <summary>
	/// The generic error box appears only when CheckReachability, given the no-internet tags,
	/// returns true.
	/// </summary>
	private void ShowErrorBanner()
	{
		if (IgWWWInputHelper.CheckReachability(new IgLocalizationTag(err_netw_title), new IgLocalizationTag(err_netw_message)))
		{
			IgUtils.SystemMessageBoxOK(IgSingletonClassic<IgLocalization>.instance.GetString(new IgLocalizationTag(err_mess_title)), IgSingletonClassic<IgLocalization>.instance.GetString(new IgLocalizationTag(err_mess_tag)));
		}
	}
}
