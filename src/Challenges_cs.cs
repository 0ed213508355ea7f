/*
 * Tracks challenge progress during a mission. Challenge definitions are loaded from a JSON
 * resource into sets, while the player profile records which challenges are current and which are
 * complete. OnStartMission or OnDeserialized builds currentChallenges and subscribes to pulses and
 * game events. OnGameEvent only queues events, and Pulse drains the queue into each active
 * challenge's code, adjusting its points. Reaching a challenge's condition completes it, and
 * OnChallengeComplete then awards points and currency into missionChanges. OnEndMission
 * unsubscribes, flushes once and nulls currentChallenges, so a non-null currentChallenges marks an
 * active mission.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[SaveGameSerialize]
public class IgChallengesManager : IgSingletonClassic<IgChallengesManager>
{
	public static readonly string dataFile = "Data/Challenges.json";

	/// <summary>
	/// Values stored in CurrentChallenge.state; Pulse only sends events to challenges still in the
	/// Active state.
	/// </summary>
	static readonly int Active = 0;
	static readonly int Complete = 1;
	static readonly int Failed = -1;

	[DoNotSerialize]
	IgChallenge[][] challenges = null;
	[Serialize]
	CurrentChallenge[] currentChallenges = null;
	[Serialize]
	MissionChanges missionChanges = null;
	[DoNotSerialize]
	Queue<BrideRiaEvent> eventsQueue = new Queue<BrideRiaEvent>();

	/// <summary>
	/// Each flag becomes the typicality filter for one slot in the first fill, so false asks for a
	/// challenge whose typicallity is false, not for an empty slot.
	/// </summary>
	struct InitialSet
	{
		public bool t1;
		public bool t2;
		public bool t3;
		public int probability;
	}
	[DoNotSerialize]
	InitialSet[] initailSets = new InitialSet[]
	{
		new InitialSet{t1 = true, t2 = true, t3 = true, probability = 10},
		new InitialSet{t1 = true, t2 = true, probability = 20},
		new InitialSet{t1 = true, t3 = true, probability = 20},
		new InitialSet{t2 = true, t3 = true, probability = 20},
		new InitialSet{t1 = true, probability = 10},
		new InitialSet{t2 = true, probability = 10},
		new InitialSet{t3 = true, probability = 10},
	};

	[SaveGameSerialize]
	class CurrentChallenge
	{
		public IgChallenge challenge;
		public IgChallengeCode code;
		public int points;
		/// <summary>
		/// Pulse keeps points between 0 and the challenge's condition.
		/// </summary>
		public int state;
	}

	[SaveGameSerialize]
	public class MissionChanges
	{
		public int challengePoints = 0;
		public IgCurrencyConverter.Price reward = new IgCurrencyConverter.Price();
	}

	[Serialization.SubTypeSerializer(typeof(IgChallenge))]
	public class SerializeIgChallenge : SerializerExtensionBase<IgChallenge>
	{
		public override IEnumerable<object> Save(IgChallenge target)
		{
			return new object[] { target.id };
		}

		public override object Load(object[] data, object instance)
		{
			return IgSingletonClassic<IgChallengesManager>.i.GetChallenge((string)data[0]);
		}
	}

	[DoNotSerialize]
	public Action<IgChallengeInfo> onChallengeComplete = null;

	public IgChallengesManager()
	{
		// Definitions must exist before any lookup, since GetChallenge and GetRandom iterate
		// challenges.
		LoadDataFile();
	}

	public void UpdateProfileChallengesList()
	{
		IgPlayerProfile profile = IgPlayerProfile.i;

		if (!profile.isCurrentChallengesInited) {

			int set = IgMath.RandomItem(initailSets, x => x.probability);
			if (set < 0)
				throw new Exception("assert");

			InitialSet s = initailSets[set];

			profile.InitCurrentChallenges();

			IgChallenge ch;
			int i = 0;

			// The slot index advances only when a candidate is found, so filled slots stay packed
			// from index 0.
			if ((ch = GetRandom(s.t1)) != null)
				profile.SetCurrentChallenge(i++, ch.id);
			if ((ch = GetRandom(s.t2)) != null)
				profile.SetCurrentChallenge(i++, ch.id);
			if ((ch = GetRandom(s.t3)) != null)
				profile.SetCurrentChallenge(i++, ch.id);
		}
		else {
			// Drops profile entries whose id no longer resolves or whose challenge is unavailable,
			// then refills empty slots with any typicality.
			profile.CleanupCurrentChallenges(x => GetChallenge(x) == null || !GetChallenge(x).IsAvailable());

			for (int i = 0; i < IgPlayerProfile.CURRENT_CHALLENGES_NUM; ++i) {
				if (profile.GetCurrentChallenge(i) == null) {
					IgChallenge ch = GetRandom(null);
					if (ch != null) {
						profile.SetCurrentChallenge(i, ch.id);
						profile.Modified();
					}
				}
			}
		}
	}

	public void OnStartMission()
	{
		if (BrideRia.isTutorialMode)
			return;

		// A second start without an end would subscribe twice, so it only warns.
		if (currentChallenges == null) {
			currentChallenges = null;
			// With currentChallenges null, UpdateCurrent has no old entries to reuse and creates a
			// fresh Active entry for each profile slot.
			UpdateCurrent();
			missionChanges = new MissionChanges();
			eventsQueue.Clear();
			IgApp.i.AddPulse(Pulse, 1.0f);
			IgApp.i.onQuit += OnAppQuit;
			BrideRiaEvent.AddHandler(OnGameEvent);
		}
		else {
			Debug.LogWarning("IgChallengesManager.OnStartMission : double activation");
		}
	}

	public void OnDeserialized()
	{
		if (BrideRia.isTutorialMode)
			return;

		// After a save is restored, resubscribes; UpdateCurrent keeps the restored entries for
		// challenges still current, with their points and state.
		if (currentChallenges != null) {
			IgApp.i.AddPulse(Pulse, 1.0f);
			IgApp.i.onQuit += OnAppQuit;
			BrideRiaEvent.AddHandler(OnGameEvent);
			UpdateCurrent();
			eventsQueue.Clear();
		}
	}

	public void OnEndMission()
	{
		if (BrideRia.isTutorialMode)
			return;

		if (currentChallenges != null) {
			if (IgApp.isInstantiated)
				IgApp.i.RemovePulse(Pulse);
			// The handler is removed before the final flush so no new events arrive while the
			// queue drains.
			BrideRiaEvent.RmHandler(OnGameEvent);
			// попытка завершения разобранных событий
			Pulse(0.0f);
			currentChallenges = null;
		}
		else {
			Debug.LogWarning("IgChallengesManager.OnEndMission : call when inactive");
		}
	}

	public void OnDestroyMission()
	{
		if (currentChallenges != null) {
			Debug.LogWarning("IgChallengesManager.OnDestroyMission : missed OnEndMission call");
		}
	}

	void OnAppQuit()
	{
		currentChallenges = null;
	}

	public void OnGameEvent(BrideRiaEvent evnt)
	{
		// Events are only processed when Pulse runs, either from the one-second pulse or from
		// FlushEvents.
		eventsQueue.Enqueue(evnt);
	}

	public IgChallengeInfo GetChallengeInfo(IgPlayerProfile.Challenge ch)
	{
		if (ch != null)
			return GetChallengeInfo(ch.id);
		return null;
	}

	public IgChallengeInfo GetChallengeInfo(string id)
	{
		return GetChallengeInfo(GetChallenge(id));
	}

	public IgChallengeInfo GetChallengeInfo(IgChallenge ch)
	{
		if (ch != null) {
			IgPlayerProfile profile = IgPlayerProfile.i;
			// While a mission is active, its entry decides complete; failed and points exist only
			// during a mission and are false and 0 otherwise.
			CurrentChallenge currChalleng = currentChallenges == null ? null : Array.Find(currentChallenges, x => x.challenge == ch);
			IgPlayerProfile.Challenge current = profile.GetCurrentChallenge(ch.id);
			IgPlayerProfile.Challenge complete = profile.GetCompleteChallenge(ch.id);
			IgChallengeInfo info = new IgChallengeInfo();

			info.id = ch.id;
			info.current = current != null;
			info.complete = currChalleng != null ? currChalleng.state == Complete : complete != null;
			info.failed = currChalleng != null ? currChalleng.state == Failed : false;
			info.points = currChalleng != null ? currChalleng.points : 0;
			info.condition = ch.condition;
			info.score = ch.score;
			info.shared = complete != null ? complete.shared : new bool[0];
			if (complete != null)
				info.timestamp = complete.timestamp;
			else if (current != null)
				info.timestamp = current.timestamp;
			return info;
		}
		return null;
	}

	bool IsChallengeComplete(string id)
	{
		return IgPlayerProfile.i.GetCompleteChallenge(id) != null;
	}

	bool IsChallengeCurrent(string id)
	{
		return IgPlayerProfile.i.GetCurrentChallenge(id) != null;
	}

	public MissionChanges GetMissionChanges()
	{
		return missionChanges;
	}

	public void ForeachChallenge(Action<IgChallengeInfo> action)
	{
		foreach (var set in challenges) {
			foreach (var ch in set) {
				action(GetChallengeInfo(ch));
			}
		}
	}

	/// <summary>
	/// dt is unused. Events are handled in queue order, and each one goes to every Active
	/// challenge. Reset zeroes points, Fail fails the challenge, and any other value is added with
	/// a floor of 0. For example, with condition 5, points 4 and delta 3, the sum 7 is clamped to 5
	/// and the challenge completes. A throwing code is logged without stopping the other
	/// challenges.
	/// </summary>
	void Pulse(float dt)
	{
		if (!BrideRia.isInstantiated)
			return;

		CurrentChallenge[] completed = new CurrentChallenge[0];

		while (eventsQueue.Count > 0) {

			BrideRiaEvent evnt = eventsQueue.Dequeue();

			foreach (CurrentChallenge ch in currentChallenges) {
				if (ch.state != Active)
					continue;

				try {
					int delta = BrideRiaEvent.Dispatch<int>(ch.code, evnt);

					if (delta == IgChallengeCode.Reset) {
						ch.points = 0;
					}
					else if (delta == IgChallengeCode.Fail) {
						ch.state = Failed;
					}
					else {
						ch.points = Mathf.Max(ch.points + delta, 0);
						if (ch.points >= ch.challenge.condition) {
                            ch.points = ch.challenge.condition;
							ch.state = Complete;
							IgUtils.ArrayAppend(ref completed, ch);
							IgPlayerProfile.i.AddCompleteChallenge(ch.challenge.id);
						}
					}
				}
				catch (Exception exc) {
					Debug.LogError(exc.TargetSite + " : " + exc.Message + "\n" + exc.StackTrace);
				}
			}
		}

		// Completion handling waits until the whole queue is drained.
		foreach (CurrentChallenge ch in completed) {
			OnChallengeComplete(ch.challenge);
		}
	}

	/// <summary>
	/// A score of 0 or less gives no points, reward, callback, statistic or save request.
	/// </summary>
	void OnChallengeComplete(IgChallenge ch)
	{
        if(ch.score <= 0)
            return;

		int oldChallengePoints = IgPlayerProfile.i.challengePoints;
		List<IgDatabase.AwardMark> awardMarks = IgDatabase.i.challengeMarks;
		IgPlayerProfile.i.AddChallengePoints(ch.score);
		int newChallengePoints = IgPlayerProfile.i.challengePoints;

		IgCurrencyConverter.Price reward = new IgCurrencyConverter.Price();

		// The scan expects marks in ascending progress. It first skips marks already reached at
		// the old total, then pays each mark up to the new total. Example: marks 10, 20, 30, old
		// 8, score 15 gives new 23, so marks 10 and 20 are paid and 30 is not.
		int iMark;
		for (iMark = 0; iMark < awardMarks.Count && awardMarks[iMark].progress <= oldChallengePoints; ++iMark)
			/* skip */;
		for (; iMark < awardMarks.Count && awardMarks[iMark].progress <= newChallengePoints; ++iMark) {
			reward += IgCurrencyConverter.GetChallengeReward(awardMarks[iMark]);
		}

		IgCurrencyConverter.AddCurrency(reward);
		// Uses the change in the profile total rather than ch.score.
		missionChanges.challengePoints += newChallengePoints - oldChallengePoints;
		missionChanges.reward += reward;

		if (onChallengeComplete != null)
			onChallengeComplete(GetChallengeInfo(ch));

		IgStatistics.ChallengeComplete(ch.id, reward);

        BrideRia.NeedSaveMission();
    }

	public IgChallenge GetChallenge(string _id)
	{
		if (!string.IsNullOrEmpty(_id)) {
			// The input is upper-cased and then compared exactly with the stored ids; a null or
			// empty id returns null.
			string id = _id.ToUpper();

			IgChallenge ch = null;
			foreach (IgChallenge[] set in challenges) {
				if ((ch = Array.Find(set, x => x.id == id)) != null)
					return ch;
			}
		}
		return null;
	}

	IgChallenge GetRandom(bool? typicallity)
	{
		IgPlayerProfile p = IgPlayerProfile.i;

		foreach (IgChallenge[] set in challenges) {
			// Excludes completed, current and unavailable challenges and, when a filter is given,
			// any typicality mismatch. The first set with a candidate wins, and the choice inside
			// it is uniform because Range excludes cnt.
			IgChallenge[] filtered = set.Where(x => p.GetCompleteChallenge(x.id) == null && p.GetCurrentChallenge(x.id) == null && x.IsAvailable() && (typicallity == null || x.typicallity == typicallity)).ToArray();

			int cnt = filtered.Length;
			if (cnt > 0) {
				int r = UnityEngine.Random.Range(0, cnt);
				return filtered[r];
			}
		}
		return null;
	}

	/// <summary>
	/// Each entry whose Create throws IgChallengeException is logged and skipped, and k compacts
	/// the set. For example, four entries with one bad entry leave an array of 3.
	/// </summary>
	void LoadDataFile()
	{
		TextAsset txt = (TextAsset)Resources.Load(dataFile);
		string js = txt.text;
		ArrayList sets = (ArrayList)MiniJSON.jsonDecode(js);

		challenges = new IgChallenge[sets.Count][];
		for (int i = 0; i < sets.Count; ++i) {
			ArrayList set = (ArrayList)sets[i];
			challenges[i] = new IgChallenge[set.Count];

			int k = 0;
			for (int j = 0; j < set.Count; ++j) {
				try {
					challenges[i][k] = IgChallenge.Create((Hashtable)set[j]);
					++k;
				}
				catch (IgChallengeException exc) {
					Debug.LogWarning(exc);
				}
			}
			Array.Resize(ref challenges[i], k);
		}
	}

	void UpdateCurrent()
	{
		// Does nothing during deserialization; OnDeserialized calls it again afterwards.
		if (LevelSerializer.IsDeserializing)
			return;

		CurrentChallenge[] oldChallenges = currentChallenges;

		currentChallenges = new CurrentChallenge[0];
		for (int i = 0; i < IgPlayerProfile.CURRENT_CHALLENGES_NUM; ++i) {
			IgPlayerProfile.Challenge profileChallenge = IgPlayerProfile.i.GetCurrentChallenge(i);
			if (profileChallenge == null)
				continue;

			IgChallenge ch = GetChallenge(profileChallenge.id);
			if (ch == null)
				continue;

			if (!ch.IsAvailable())
				continue;

			try {
				// Reusing the old entry for the same challenge keeps its points and state across
				// rebuilds.
				CurrentChallenge currChall = oldChallenges == null ? null : Array.Find(oldChallenges, x => x.challenge == ch);
				if (currChall == null) {
					currChall = new CurrentChallenge { challenge = ch, code = ch.CreateCode(), state = Active };
				}
				IgUtils.ArrayAppend(ref currentChallenges, currChall);
			}
			catch (IgChallengeException exc) {
				Debug.LogWarning(exc);
			}
		}
	}

	public bool IsIdle()
	{
		// True once Pulse or FlushEvents has drained every queued event.
		return eventsQueue.Count == 0;
	}

	public void FlushEvents()
	{
		Pulse(0.0f);
	}

	public bool GetShared(SocialType st, string ind)
	{
		IgChallengeInfo ach = GetChallengeInfo(ind);
		if (!ach.complete)
			return false;

		int ist = (int)st;

		// The array is indexed by the numeric SocialType value; a shorter array means not shared.
		if (ach.shared.Length <= ist)
			return false;

		return ach.shared[ist];
	}

	public void SetShared(SocialType st, string ind)
	{
		IgPlayerProfile.Challenge ach = IgPlayerProfile.instance.GetCompleteChallenge(ind);
		if (ach == null)
			return;

		int ist = (int)st;

		// Grows the array to fit the index; for example, length 1 and index 2 resize it to 3.
		if (ach.shared.Length <= ist)
			Array.Resize(ref ach.shared, ist + 1);

		ach.shared[ist] = true;
		IgPlayerProfile.instance.Modified();
	}

	public void DebugSetCurrent(string id)
	{
		if (!IgPlayerProfile.i.isCurrentChallengesInited)
			IgPlayerProfile.i.InitCurrentChallenges();

		// Chooses the first empty slot, or else the slot with the oldest timestamp earlier than
		// now, defaulting to slot 0.
		int k = 0;
		DateTimeOffset old = DateTimeOffset.Now;
		for (int i = 0; i < IgPlayerProfile.i.currentChallengesCount; ++i) {
			IgPlayerProfile.Challenge prof = IgPlayerProfile.i.GetCurrentChallenge(i);
			if (prof == null) {
				k = i;
				break;
			}
			if (prof.timestamp < old) {
				old = prof.timestamp;
				k = i;
			}
		}

		IgPlayerProfile.i.SetCurrentChallenge(k, id);

		if (currentChallenges != null)
			UpdateCurrent();
	}

	public void DebugCompleteChallenge(string id)
	{
		if (currentChallenges != null) {
			CurrentChallenge ch = Array.Find(currentChallenges, x => x.challenge.id == id);
			if (ch != null) {
				// Points are set to the condition, and a null event drives one dispatch; an
				// ordinary non-negative delta then completes the challenge through Pulse.
				ch.points = ch.challenge.condition;
				eventsQueue.Enqueue(null);
				Pulse(0.0f);
			}
		}
		else {
			// Outside a mission the profile is edited directly, with no reward.
			DebugRemoveCurrent(id);
			IgPlayerProfile.i.AddCompleteChallenge(id);
		}
	}

	public void DebugReset(string id)
	{
		IgPlayerProfile.i.DebugRemoveCompleteChallenge(id);
		DebugRemoveCurrent(id);
	}

	public void DebugRemoveCurrent(string id)
	{
		for (int i = 0; i < IgPlayerProfile.i.currentChallengesCount; ++i) {
			IgPlayerProfile.Challenge prof = IgPlayerProfile.i.GetCurrentChallenge(i);
			if (prof != null && prof.id == id)
				IgPlayerProfile.i.SetCurrentChallenge(i, null);
		}
		if (currentChallenges != null)
			UpdateCurrent();
	}

	public void DebugReloadChallenges()
	{
		LoadDataFile();
		if (currentChallenges != null)
			UpdateCurrent();
	}
}

public class IgChallengeInfo
{
	public string id;
	public bool current;
	public bool complete;
	public bool failed;
	public int points;
	public int condition;
	public int score;
	public DateTimeOffset timestamp;
	public bool[] shared;

	/// <summary>
	/// True when complete and the shared array is missing or shorter than the SocialType names, or
	/// when any available network is still unshared.
	/// </summary>
	public bool NeedShare {
		get {
			if (!complete)
				return false;

			if (shared == null || shared.Length < Enum.GetNames(typeof(SocialType)).Length)
				return true;

			for (int i = 0; i < shared.Length; ++i) {
				if (!IgApp.IsSocialAvailable((SocialType)i))
					continue;
				if (!shared[i])
					return true;
			}
			return false;
		}
	}

	public IgLocalizationTag name {
		get {
			return IdToName(id);
		}
	}

	public IgLocalizationTag desc {
		get {
			return IdToDesc(id);
		}
	}

	public string iconName {
		get {
			return "CHALLENGE_DIFF_" + score.ToString().ToUpper();
		}
	}

	public static IgLocalizationTag IdToName(string id)
	{
		return new IgLocalizationTag("GUI_CHALLENG_NAME_" + id.ToUpper());
	}

	public static IgLocalizationTag IdToDesc(string id)
	{
		return new IgLocalizationTag("GUI_CHALLENG_DESC_" + id.ToUpper());
	}
}
