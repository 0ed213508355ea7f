/*
 * Wraps Unity's Social API as a singleton game service: it tracks login state and, once
 * authentication succeeds, loads the platform's achievement state into a local table built from
 * IgAchievementsManager. Reading IsLogin can itself finish authentication: if the platform user is
 * already authenticated, it calls ProcessAuthentication. That method sets the flag, starts
 * achievement loading, raises TryToAuthenticationCallback and turns off auto-login. The TryLogin
 * coroutine retries login while that auto-login flag stays on. The boolean interface members count
 * a call as successful only when the error code is SUCCESS_CURRENT_OPERATION.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using UnityEngine.SocialPlatforms.GameCenter;

public class BrideRiaCenter : IgSingletonMonoBehaviourAuto<BrideRiaCenter>, IgSocialGameService
{
	public enum BrideRiaCenterError
	{
		NOT_IOS,
		NOT_LOGIN,
		NOT_INTERNET,
		NOT_READY,
		LEADERBORD_NOT_LOAD,
		ACHIEVEMENT_NOT_REPORT,
		OTHER,
		SUCCESS_CURRENT_OPERATION
	}

	/// <summary>
	/// Links an index in IgAchievementsManager with the platform achievement object that matches
	/// it.
	/// </summary>
	private class Achievement
	{
		public int idx;

		public IAchievement ach;

		public DateTimeOffset reportTime;
	}

	private bool islogin;

	private Achievement[] achievements;

	private bool achievementsLoading;

	public bool useGameCenterAchievementsMessage = true;

	public string LeaderBoardRatingId = "LDB_RATING";

	/// <summary>
	/// Prefix added in front of each manager id to form the platform id, e.g. "grp." + "win" gives
	/// "grp.win".
	/// </summary>
	public string groupid = "grp.";

	/// <summary>
	/// Loop condition for TryLogin; ProcessAuthentication clears it after any result, success or
	/// failure.
	/// </summary>
	public bool useAutoLogin = true;

	/// <summary>
	/// Seconds TryLogin waits before its first attempt and between attempts.
	/// </summary>
	public float timeToTryLogin = 7f;

	/// <summary>
	/// Makes Start run its body only once.
	/// </summary>
	private bool wasStarted;

	private static Action<bool> bct;

	/// <summary>
	/// Raised by ProcessAuthentication with the success flag, after the login state has been
	/// updated.
	/// </summary>
	public event IgSocialGameServiceAuthenticationCallback TryToAuthenticationCallback;

	public void DebugLog(string text, BrideRiaCenterError err)
	{
		IgUtils.LogDebug("GAME CENTER " + text + " " + err);
	}

	public void DebugLog(string text)
	{
		IgUtils.LogDebug("GAME CENTER " + text);
	}

	public bool UseGameCenterAchievementsMessage
	{
		get
		{
			return useGameCenterAchievementsMessage;
		}
		set
		{
			useGameCenterAchievementsMessage = value;
			UpdateOptions();
		}
	}

	public BrideRiaCenterError UpdateOptions()
	{
		return UpdateOptions(true);
	}

	private BrideRiaCenterError UpdateOptions(bool cap)
	{
		return BrideRiaCenterError.NOT_IOS;
	}

	/// <summary>
	/// The getter has side effects: when the local flag is false but Social.localUser is
	/// authenticated, it runs ProcessAuthentication(true), which loads achievements and raises the
	/// callback. After that the flag is true and later reads return directly.
	/// </summary>
	public bool IsLogin
	{
		get
		{
			if (!islogin && Social.localUser.authenticated)
			{
				ProcessAuthentication(true);
			}
			return islogin;
		}
		private set
		{
			islogin = value;
		}
	}

	/// <summary>
	/// Empty string while not logged in; the read goes through IsLogin and so can trigger
	/// authentication processing.
	/// </summary>
	public string PlayerID
	{
		get
		{
			return IsLogin ? Social.localUser.id : string.Empty;
		}
	}

	private BrideRiaCenterError LoginImpl(IgSocialGameServiceAuthenticationCallback callback)
	{
		return BrideRiaCenterError.NOT_IOS;
	}

	/// <summary>
	/// The flag is set before the callback fires, so listeners that read loggedIn see the new
	/// state; achievements load only on success.
	/// </summary>
	private void ProcessAuthentication(bool success)
	{
		if (success)
		{
			IsLogin = true;
			UpdateOptions();
			DebugLog("success authentication for user " + Social.localUser.userName, BrideRiaCenterError.SUCCESS_CURRENT_OPERATION);
			LoadAchievements();
		}
		else
		{
			IsLogin = false;
			UpdateOptions(false);
			DebugLog("error authentication", BrideRiaCenterError.NOT_LOGIN);
		}
		if (this.TryToAuthenticationCallback != null)
		{
			this.TryToAuthenticationCallback(success);
		}
		useAutoLogin = false;
	}

	public BrideRiaCenterError ShowAchievementsUI()
	{
		return BrideRiaCenterError.NOT_IOS;
	}

	public BrideRiaCenterError ShowLeaderBordsUI()
	{
		return BrideRiaCenterError.NOT_IOS;
	}

	/// <summary>
	/// Sizes the table to the manager's count, skips entries whose score is not positive, then
	/// shrinks it; with five achievements where indices 1 and 3 score 0, three entries remain, with
	/// idx 0, 2 and 4.
	/// </summary>
	private void Init()
	{
		achievements = new Achievement[IgSingletonClassic<IgAchievementsManager>.i.achievementsCount];
		int num = 0;
		for (int i = 0; i < achievements.Length; i++)
		{
			IgAchievementInfo achievement = IgSingletonClassic<IgAchievementsManager>.i.GetAchievement(i);
			if (achievement.score <= 0)
			{
				continue;
			}
			string id = IgSingletonClassic<IgAchievementsManager>.i.GetId(i);
			IAchievement socialAchievement = Social.CreateAchievement();
			socialAchievement.id = groupid + id;
			Achievement entry = new Achievement();
			entry.ach = socialAchievement;
			entry.idx = i;
			// MinValue marks an achievement that has never been reported.
			entry.reportTime = DateTimeOffset.MinValue;
			achievements[num++] = entry;
		}
		Array.Resize(ref achievements, num);
	}

	public bool IsAchievementsLoading
	{
		get
		{
			return achievementsLoading;
		}
	}

	/// <summary>
	/// The table is built lazily on first use; achievementsLoading stays true until the platform
	/// callback runs.
	/// </summary>
	private void LoadAchievements()
	{
		if (achievements == null)
		{
			Init();
		}
		achievementsLoading = true;
		Social.LoadAchievements(delegate(IAchievement[] result)
		{
			// A null result leaves local entries as they were, but the loading flag is still
			// cleared.
			if (result != null)
			{
				foreach (IAchievement resAch in result)
				{
					// Matches by id and replaces the local object with the platform's; results
					// with no local entry are ignored.
					Achievement achievement = Array.Find(achievements, (Achievement x) => x.ach.id == resAch.id);
					if (achievement != null)
					{
						achievement.ach = resAch;
					}
				}
			}
			achievementsLoading = false;
		});
	}

	public void ResetAchievements()
	{
		// Only logs the outcome; the local achievement table is not changed.
		GameCenterPlatform.ResetAllAchievements(delegate(bool success)
		{
			Debug.Log("achievements reseted in gc: " + success);
		});
	}

	/// <summary>
	/// Reports only while logged in; the IsLogin read can itself complete authentication first.
	/// </summary>
	private void Pulse(float dt)
	{
		if (IsLogin)
		{
			ReportAchievements();
			ReportLeaderBoardScore();
		}
	}

	public BrideRiaCenterError ReportAchievements()
	{
		return BrideRiaCenterError.NOT_IOS;
	}

	public BrideRiaCenterError ReportLeaderBoardScore()
	{
		return BrideRiaCenterError.NOT_IOS;
	}

	/// <summary>
	/// Waits once before the first attempt and passes no callback; the loop ends when IsLogin
	/// becomes true or useAutoLogin is cleared.
	/// </summary>
	private IEnumerator TryLogin()
	{
		yield return new WaitForSeconds(timeToTryLogin);
		while (!IsLogin && useAutoLogin)
		{
			LoginImpl(null);
			yield return new WaitForSeconds(timeToTryLogin);
		}
	}

	public override bool Awake()
	{
		if (!base.Awake())
		{
			return false;
		}
		return false;
	}

	public override void OnDestroy()
	{
		base.OnDestroy();
		// Checks isInstantiated first so teardown does not touch IgApp when no instance exists.
		if (IgSingletonMonoBehaviourAuto<IgApp>.isInstantiated)
		{
			IgSingletonMonoBehaviourAuto<IgApp>.i.RemovePulse(Pulse);
		}
	}

	private void Start()
	{
		if (!wasStarted)
		{
			wasStarted = true;
			UpdateOptions();
		}
	}

	public bool loggedIn
	{
		get
		{
			return IsLogin;
		}
	}

	public string playerName
	{
		get
		{
			// Falls back to the local profile name when not logged in.
			return loggedIn ? Social.localUser.userName : IgSingletonClassic<IgPlayerProfile>.instance.playerName;
		}
	}

	/// <summary>
	/// Wraps onFinish in a null-checking delegate; returns true only when LoginImpl reports
	/// SUCCESS_CURRENT_OPERATION.
	/// </summary>
	public bool Login(Action<bool> onFinish)
	{
		return LoginImpl(delegate(bool r)
		{
			if (onFinish != null)
			{
				onFinish(r);
			}
		}) == BrideRiaCenterError.SUCCESS_CURRENT_OPERATION;
	}

	public bool ShowAchievements()
	{
		return ShowAchievementsUI() == BrideRiaCenterError.SUCCESS_CURRENT_OPERATION;
	}

	public bool ShowLeaderBoards()
	{
		return ShowLeaderBordsUI() == BrideRiaCenterError.SUCCESS_CURRENT_OPERATION;
	}

	public void UnLogin()
	{
	}
}
