/*
 * Wraps the native Steam plugin behind a lazily created singleton that implements
 * IgSocialGameService. The constructor checks the plugin's file signature, initializes Steam and
 * reads the user id. When that succeeds, it registers Process as a 0.1 second pulse and adds a
 * quit hook that shuts Steam down. Process pumps Steam, waits for stats to load achievements and
 * leaderboard lookups, then on each pulse pushes finished achievements and newer scores and raises
 * DLC and overlay events. Strings cross the native boundary as zero-terminated UTF-8 buffers in
 * CoTaskMem, freed right after each call.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

class IgSteam: IDisposable, IgSocialGameService
{
	private const uint appID = 0;
	private const string appName = "Antisquad";
	private const string leaderBoardRatingId = "Master rating";
	private const string leaderBoardDeadBossesId = "dead bosses";
	private const string leaderBoardHonestIncomeId = "honest income";

	[DllImport ("SteamPlugin")]
	private static extern bool SteamNeedRestart(uint appID);

	[DllImport ("SteamPlugin")]
	private static extern bool SteamCheckDLC(uint appID);

	[DllImport ("SteamPlugin")]
	private static extern bool SteamChangedDLCState();

	public event Action OnInstallDLC;

	// Steam functions

	[DllImport ("SteamPlugin")]
	private static extern bool SteamInitialize(uint appID);

	[DllImport ("SteamPlugin")]
	private static extern void SteamShutdown();

	[DllImport ("SteamPlugin")]
	private static extern void SteamProcess();

	[DllImport ("SteamPlugin")]
	private static extern IntPtr SteamGetUserID();

	[DllImport ("SteamPlugin")]
	private static extern bool SteamIsLoggedOn();

	[DllImport ("SteamPlugin")]
	private static extern bool SteamRequestsStats();

	[DllImport ("SteamPlugin")]
	private static extern int SteamGetStatsInitialized();

	[DllImport ("SteamPlugin")]
	private static extern int SteamGetAchievementsNumber();

	[DllImport ("SteamPlugin")]
	private static extern IntPtr SteamGetAchievementName(int id);

	[DllImport ("SteamPlugin")]
	private static extern bool SteamGetAchievement(IntPtr ptr);

	[DllImport ("SteamPlugin")]
	private static extern bool SteamSetAchievement(IntPtr ptr);

	[DllImport ("SteamPlugin")]
	private static extern IntPtr SteamGetPersonaName();

	[DllImport ("SteamPlugin")]
	private static extern bool SteamChangedUserState();

	[DllImport ("SteamPlugin")]
	private static extern int SteamGetRequestState(IntPtr ptr);

	[DllImport ("SteamPlugin")]
	private static extern bool SteamDestroyRequest(IntPtr ptr);

	[DllImport ("SteamPlugin")]
	private static extern IntPtr SteamFindLeaderboard(IntPtr name);

	[DllImport ("SteamPlugin")]
	private static extern IntPtr SteamSetLeaderboardScore(IntPtr leaderboard, int score);

	[DllImport ("SteamPlugin")]
	private static extern bool SteamActivateGameOverlay(IntPtr name);

	[DllImport ("SteamPlugin")]
	private static extern bool SteamActivateGameOverlayForUser(IntPtr name);

	[DllImport ("SteamPlugin")]
	private static extern bool SteamActivateGameOverlayURL(IntPtr url);

	[DllImport ("SteamPlugin")]
	private static extern bool SteamIsOverlayActivated();

	[DllImport ("SteamPlugin")]
	private static extern bool SteamIsCloudAvailable();

	[DllImport ("SteamPlugin")]
	private static extern bool SteamCloudStore(IntPtr name, IntPtr data, int size);

	[DllImport ("SteamPlugin")]
	private static extern IntPtr SteamCloudRead(IntPtr name);

	[DllImport ("SteamPlugin")]
	private static extern IntPtr SteamPickOrder();

	/// <summary>
	/// Start does no setup; it only reports whether the constructor managed to initialize Steam.
	/// </summary>
	public bool Start()
	{
		return activated;
	}

	/// <summary>
	/// A local mirror of one Steam achievement. idx is its index in IgAchievementsManager, or -1
	/// when the name is null or not found. reportTime blocks re-reporting until the manager's
	/// update time is later.
	/// </summary>
	class Achievement
	{
		public string id;
		public bool achieved;
		public int idx = -1;
		public DateTimeOffset reportTime = DateTimeOffset.MinValue;
	}

	/// <summary>
	/// Each locker is tested as a bool after Cleanup; a true value skips that whole report pass.
	/// </summary>
	private IgLocker		disableReportAchievements = new IgLocker();
	private IgLocker		disableReportLeaderbords = new IgLocker();
	private List<Achievement>	loadedAchievements = new List<Achievement>();

	/// <summary>
	/// Links a Steam leaderboard to a manager achievement whose points become the score. id is the
	/// lookup request, update is the score upload in flight, and updateTime is the achievement time
	/// last uploaded.
	/// </summary>
	class LeaderboardInfo
	{
		public LeaderboardInfo(string name, string ach)
		{
			id = IgSteam.i.FindLeaderboard(name);
			achievement = ach;
			updateTime = DateTimeOffset.MinValue;
		}

		public void Destroy()
		{
			if (id != null)
			{
				id.Dispose();
				id = null;
			}

			if (update != null)
			{
				update.Dispose();
				update = null;
			}
		}

		public void Report()
		{
			if (id == null)
				return;
			// The lookup is asynchronous, so nothing is uploaded until Steam reports it ready.
			if (id.IsReady() == false)
				return;

			if (update != null)
			{
				// An upload that is still waiting blocks a new one; a finished or failed upload is
				// disposed before the next one starts.
				if (update.IsWait())
					return;

				update.Dispose();
				update = null;
			}

			IgAchievementInfo achievement = IgSingletonClassic<IgAchievementsManager>.i.GetAchievement(IgSingletonClassic<IgAchievementsManager>.i.Find(this.achievement));
			// updateTime starts at MinValue, so the first ready pass uploads any achievement with
			// a later time. After that, a score is sent only when the achievement changed again.
			if (updateTime < achievement.updateTime)
			{
				update = IgSteam.i.SetLeaderboardScore(id, achievement.points);
				updateTime = achievement.updateTime;
			}
		}

		SteamRequest id;
		SteamRequest update;
		DateTimeOffset updateTime;
		string achievement;
	}

	private List<LeaderboardInfo>	leaderboards = new List<LeaderboardInfo>();

	private bool			showOverlayMode = false;
	public event Action<bool>	OnShowOverlay;

	public event IgSocialGameServiceAuthenticationCallback TryToAuthenticationCallback;

	static IgSteam instance;

	public static IgSteam i
	{
		get
		{
			// The quit hook sets instance back to null, so a later access builds and initializes a
			// fresh object.
			if (instance == null)
				instance = new IgSteam();
			return instance;
		}
	}

	public static bool isInstantiated
	{
		get { return (instance != null); }
	}

	private bool		activated = false;
	private ulong		userID = 0;
	private bool		waitForStats = false;

	private IgSteam()
	{
		// Check steam plugin
		try
		{
			// If the signature check fails or Steam asks for a restart, activated stays false and
			// Process is never registered. Every public member then returns its inactive result.
			if (IgSign.VerifyFileSign(Path.Combine(Application.dataPath, "Plugins/SteamPlugin.dll"), "steamPluginWin") == false)
			{
				Debug.Log("Error steam plugin sign");
				return;
			}

			if (SteamNeedRestart(appID))
			{
				Debug.Log("Restart by steam");
				return;
			}

			Debug.Log("Try init steam");
			activated = SteamInitialize(appID);
			if (activated)
			{
				waitForStats = true;
				// The id is read as a 64-bit value through the returned pointer; it stays 0 when
				// that pointer is null.
				IntPtr userIDPtr = SteamGetUserID();
				if (userIDPtr != IntPtr.Zero)
					userID = (ulong)Marshal.ReadInt64(userIDPtr);
			}
		}
		catch (DllNotFoundException e)
		{
			Debug.Log(e.ToString());
			activated = false;
		}

		if (activated)
			Debug.Log("Started steam with : " + playerName);

		if (activated == false)
		{
			Debug.Log("Steam not active");
			return;
		}

		IgSingletonMonoBehaviourAuto<IgApp>.i.onQuit += () => { Dispose(); instance = null; };
		IgSingletonMonoBehaviourAuto<IgApp>.i.AddPulse(Process, 0.1f);
	}

	void Process(float dt)
	{
		if (activated == false)
			return;

		SteamProcess();

		// After initialization, or after a user change whose stats request succeeds, cached
		// achievements and leaderboard requests are dropped and reporting waits until CheckStats
		// sees the stats settle.
		if (waitForStats)
			CheckStats();
		if ((waitForStats == false) && SteamChangedUserState())
		{
			if (SteamRequestsStats())
			{
				loadedAchievements.Clear();
				foreach (LeaderboardInfo leaderboard in leaderboards)
					leaderboard.Destroy();
				leaderboards.Clear();
				waitForStats = true;
			}
		}
		if ((loggedIn) && (waitForStats == false))
		{
			ReportAchievements();
			ReportLeaderBoardScore();
		}

		if (SteamChangedDLCState() && (OnInstallDLC != null))
			OnInstallDLC();

		// OnShowOverlay fires only when the overlay state flips, not on every pulse.
		bool newOverlayMode = SteamIsOverlayActivated();
		if (showOverlayMode != newOverlayMode)
		{
			showOverlayMode = newOverlayMode;
			if (OnShowOverlay != null)
				OnShowOverlay(showOverlayMode);
		}
	}

	void CheckStats()
	{
		if (activated == false)
			return;

		// A value of 0 means still pending, so the wait continues. A negative value ends the wait
		// and invokes the callback without loading anything. A positive value loads achievements
		// and creates the leaderboard lookups.
		int statsInit = SteamGetStatsInitialized();
		if (statsInit == 0)
			return;
		waitForStats = false;

		if (statsInit < 0)
		{
			if (TryToAuthenticationCallback != null)
				TryToAuthenticationCallback(loggedIn);
			return;
		}

		int achievementsNumber = SteamGetAchievementsNumber();
		for (int i = 0; i < achievementsNumber; i++)
		{
			Achievement ach = new Achievement();

			IntPtr pstr = SteamGetAchievementName(i);
			ach.id = UTF8StringToString(pstr);
			// The name pointer returned by the plugin is passed straight back to query the
			// achieved state; it is not freed here.
			ach.achieved = SteamGetAchievement(pstr);

			ach.idx = (ach.id != null) ? IgSingletonClassic<IgAchievementsManager>.i.Find(ach.id) : -1;

			loadedAchievements.Add(ach);

			if (ach.idx < 0)
				Debug.LogError("Not found achievement " + ach.id);
		}

		leaderboards.Clear();
		leaderboards.Add(new LeaderboardInfo(leaderBoardRatingId, "ACH_KILLING_SCORE"));
		leaderboards.Add(new LeaderboardInfo(leaderBoardDeadBossesId, "ACH_DEAD_BOSSES"));
		leaderboards.Add(new LeaderboardInfo(leaderBoardHonestIncomeId, "ACH_HONEST_INCOME"));

		if (TryToAuthenticationCallback != null)
			TryToAuthenticationCallback(loggedIn);
	}

	public void EnableReportAchievements(object enabler)
	{
		disableReportAchievements.Unlock(enabler);
	}

	public void DisableReportAchievements(object disabler)
	{
		disableReportAchievements.Lock(disabler);
	}

	void ReportAchievements()
	{
		if (activated == false)
			return;

		disableReportAchievements.Cleanup();
		if (disableReportAchievements)
			return;

		IgAchievementsManager manager = IgSingletonClassic<IgAchievementsManager>.i;

		foreach (Achievement ach in loadedAchievements)
		{
			if (ach.idx < 0)
				continue;

			// An achievement is sent only when the manager reports at least 100 percent, the
			// cached state is not achieved, and the manager's update time is later than the last
			// report. The cache is marked achieved whatever SteamSetAchievement returns.
			bool completed = manager.GetAchievementPercent(ach.idx) >= 100;
			if (completed && (ach.achieved == false) && (ach.reportTime < manager.GetAchievementUpdateTime(ach.idx)))
			{
				IntPtr pstr = StringToUTF8String(ach.id);
				SteamSetAchievement(pstr);
				Marshal.FreeCoTaskMem(pstr);
				ach.achieved = true;
				ach.reportTime = DateTimeOffset.Now;
			}
		}
	}

	public void EnableReportLeaderboards(object enabler)
	{
		disableReportLeaderbords.Unlock(enabler);
	}

	public void DisableReportLeaderboards(object disabler)
	{
		disableReportLeaderbords.Lock(disabler);
	}

	void ReportLeaderBoardScore()
	{
		if (activated == false)
			return;

		disableReportLeaderbords.Cleanup();
		if (disableReportLeaderbords)
			return;

		foreach (LeaderboardInfo leaderboard in leaderboards)
			leaderboard.Report();
	}

	public void Dispose()
	{
		// Steam shutdown

		try
		{
			SteamShutdown();
			Debug.Log("Steam finished");
		}
		catch (DllNotFoundException e)
		{
			Debug.Log(e.ToString());
		}
	}

	public bool loggedIn
	{
		get
		{
			if (activated == false)
				return false;

			return SteamIsLoggedOn();
		}
	}

	public string playerName
	{
		get
		{
			if (activated == false)
				return null;

			return UTF8StringToString(SteamGetPersonaName());
		}
	}

	/// <summary>
	/// Login always returns false without invoking onFinish.
	/// </summary>
	public bool Login(Action<bool> onFinish)
	{
		return false;
	}

	public void UnLogin()
	{
	}

	public bool ShowAchievements()
	{
		bool result = false;
		if (activated)
		{
			IntPtr pstr = StringToUTF8String("achievements");
			result = SteamActivateGameOverlayForUser(pstr);
			Marshal.FreeCoTaskMem(pstr);
		}
		return result;
	}

	public bool ShowLeaderBoards()
	{
		bool result = false;
		if (activated)
		{
			IntPtr pstr = StringToUTF8String("http://steamcommunity.com/stats/Antisquad/leaderboards");
			result = SteamActivateGameOverlayURL(pstr);
			Marshal.FreeCoTaskMem(pstr);
		}
		return result;
	}

	// String helper functions

	static string UTF8StringToString(IntPtr pstr)
	{
		// Reads bytes from the pointer until a zero byte, then decodes them as UTF-8. A null
		// pointer or any decode exception yields null.
		if (pstr == IntPtr.Zero)
			return null;

		List<byte> bytes = new List<byte>();
		while (true)
		{
			byte b = Marshal.ReadByte(pstr, bytes.Count);
			if (b == 0)
				break;
			bytes.Add(b);
		}
		try
		{
			return Encoding.UTF8.GetString(bytes.ToArray(), 0, bytes.Count);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// The caller owns the returned buffer and must free it with FreeCoTaskMem. For example, "ab"
	/// allocates 3 bytes, the last one being zero.
	/// </summary>
	static IntPtr StringToUTF8String(string str)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(str);
		IntPtr pstr = Marshal.AllocCoTaskMem(bytes.Length + 1);
		Marshal.Copy(bytes, 0, pstr, bytes.Length);
		Marshal.WriteByte(pstr, bytes.Length, 0);
		return pstr;
	}

	// Leader boards

	private SteamRequest FindLeaderboard(string name)
	{
		IntPtr pstr = StringToUTF8String(name);
		SteamRequest request = new SteamRequest(SteamFindLeaderboard(pstr));
		Marshal.FreeCoTaskMem(pstr);
		return request;
	}

	/// <summary>
	/// Owns one native request handle. Dispose destroys it and resets it to zero, so a second
	/// Dispose does nothing.
	/// </summary>
	public class SteamRequest: IDisposable
	{
		public IntPtr request {get; private set;}

		public SteamRequest()
		{
			request = IntPtr.Zero;
		}

		public SteamRequest(IntPtr ptr)
		{
			request = ptr;
		}

		public void Dispose()
		{
			if (request != IntPtr.Zero)
			{
				try
				{
					if (SteamDestroyRequest(request) == false)
						Debug.LogError("Error destroy steam request");
				}
				catch (DllNotFoundException e)
				{
					Debug.Log(e.ToString());
				}

				request = IntPtr.Zero;
			}
		}

		public bool IsWait()
		{
			return GetState() == 0;
		}

		public bool IsError()
		{
			return GetState() < 0;
		}

		public bool IsReady()
		{
			return GetState() > 0;
		}

		/// <summary>
		/// A coroutine step that yields one frame at a time while the request is still waiting.
		/// </summary>
		public IEnumerator Wait()
		{
			while (IsWait())
				yield return null;
		}

		/// <summary>
		/// A zero handle or a missing library counts as -1 (error). Otherwise the native state is
		/// returned: 0 means waiting, above 0 ready, below 0 error.
		/// </summary>
		private int GetState()
		{
			if (request == IntPtr.Zero)
				return -1;

			try
			{
				return SteamGetRequestState(request);
			}
			catch (DllNotFoundException e)
			{
				Debug.Log(e.ToString());
				return -1;
			}
		}
	}

	private SteamRequest SetLeaderboardScore(SteamRequest leaderboard, int score)
	{
		return new SteamRequest(SteamSetLeaderboardScore(leaderboard.request, score));
	}

	public uint GetAppID()
	{
		return appID;
	}

	public ulong GetUserID()
	{
		return userID;
	}

	public ulong PickOrder(out byte authorized)
	{
		authorized = 0;

		if (activated == false)
			return 0;

		// The native record holds an 8-byte user id followed by an authorization byte at offset 8.
		// When Steam is inactive or the pointer is null, the result is 0 with authorized set to 0.
		IntPtr ptr = SteamPickOrder();
		if (ptr == IntPtr.Zero)
			return 0;

		ulong userID = (ulong)Marshal.ReadInt64(ptr, 0);
		authorized = Marshal.ReadByte(ptr, 8);

		return userID;
	}

	public bool IsCloudAvailable()
	{
		if (activated == false)
			return false;
		return SteamIsCloudAvailable();
	}

	public bool CloudStore(string name, string data)
	{
		if (activated == false)
			return false;

		IntPtr pname = StringToUTF8String(name);
		byte[] bytes = Encoding.UTF8.GetBytes(data);
		// The data buffer has no terminator; its length is passed separately.
		IntPtr pdata = Marshal.AllocCoTaskMem(bytes.Length);
		Marshal.Copy(bytes, 0, pdata, bytes.Length);
		bool res = SteamCloudStore(pname, pdata, bytes.Length);
		Marshal.FreeCoTaskMem(pname);
		Marshal.FreeCoTaskMem(pdata);

		return res;
	}

	public string CloudRestore(string name)
	{
		if (activated == false)
			return null;

		IntPtr pname = StringToUTF8String(name);
		IntPtr pdata = SteamCloudRead(pname);
		Marshal.FreeCoTaskMem(pname);

		if (pdata == IntPtr.Zero)
			return null;

		// The returned buffer starts with a 4-byte length followed by the data. For example, a
		// dataSize of 5 copies 9 bytes and decodes bytes 4 to 8.
		int dataSize = Marshal.ReadInt32(pdata, 0);
		byte[] bytes = new byte[dataSize + 4];
		Marshal.Copy(pdata, bytes, 0, dataSize + 4);

		try
		{
			return Encoding.UTF8.GetString(bytes, 4, dataSize);
		}
		catch
		{
			return null;
		}
	}

	public bool CheckDLC(uint appID)
	{
		if (activated == false)
			return false;

		// Returns false when Steam is inactive; otherwise the plugin checks the given DLC id.
		return SteamCheckDLC(appID);
	}
}
