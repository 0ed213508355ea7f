using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class IgApp : IgSingletonMonoBehaviourAuto<IgApp>
{
	public static readonly string BuildVersionAsset = "Data/BuildVersion";
	public static readonly string BuildStringAsset = "Data/BuildString";
	public static readonly string BuildTagAsset = "Data/BuildTag";
	public static readonly string BundleVersionNumberAsset = "Data/BuildVersionNumber";
	public static readonly string DefinesAsset = "Data/Defines";

	static string _buildNumber = null;
	static string _bundleVersion = null;
	static string _buildSting = null;
	static string _buildTag = null;
	static string[] _buildDefines = null;
	static int _bundleVersionNumber = -1;

	double gameTimeCounter = 0.0f;
	string lastLoadedLevel = String.Empty;
	LinkedList<Pulse> pulses = new LinkedList<Pulse>();
	bool allowQuitting = false;
	bool processQuitting = false;
	float updateTime = 0.0f;

	public static string buildNumber {
		get {
			if (_buildNumber == null)
				_buildNumber = ReadBuildNumber();
			return _buildNumber;
		}
	}

	public static string bundleVersion {
		get {
			if (_bundleVersion == null)
				_bundleVersion = ReadBundleVersion();
			return _bundleVersion;
		}
	}

	public static int bundleVersionNumber {
		get {
			if (_bundleVersionNumber == -1 && !ParseBundleVersion(bundleVersion, ref _bundleVersionNumber))
				_bundleVersionNumber = 0;
			return _bundleVersionNumber;
		}
	}

	public static bool ParseBundleVersion(string str, ref int ver)
	{
		float f;
		if (float.TryParse(str,
			System.Globalization.NumberStyles.Any,
			System.Globalization.CultureInfo.InvariantCulture, out f)) {
			ver = Mathf.RoundToInt(f * 100.0f);
			return true;
		}
		return false;
	}

	public static string buildString {
		get {
			if (_buildSting == null)
				_buildSting = ReadBuildString();
			return _buildSting;
		}
	}

	public static string buildTag {
		get {
			if (_buildTag == null)
				_buildTag = ReadBuildTag();
			return _buildTag;
		}
	}

	public static string[] buildDefines {
		get {
			if (_buildDefines == null)
				_buildDefines = ReadDefines();
			return _buildDefines;
		}
	}

	public string loadedLevelName {
		get {
			return lastLoadedLevel;
		}
	}

	// время в секундах с момента запуска игры
	public float gameTime {
		get {
			return (float)gameTimeCounter;
		}
	}

	// Тип обратного вызова под управлением которого осуществляется pulse
	public void AddPulse(Action<float> action, float period)
	{
		if (period <= 0.0f)
			throw new System.ArgumentException("period<=0");
		if (action == null)
			throw new ArgumentNullException("action");

		Pulse p = null;
		foreach (Pulse i in pulses) {
			if (i.action == action)
				p = i;
		}
		if (p == null) {
			p = new Pulse();

			p.action = action;
			pulses.AddLast(p);
		}

		p.period = period;
		p.nextTime = gameTime + UnityEngine.Random.Range(0.0f, period);
		IgMath.UpdateMin(ref updateTime, p.nextTime);
	}

	public void RemovePulse(Action<float> action)
	{
		foreach (Pulse i in pulses) {
			if (i.action == action) {
				pulses.Remove(i);
				break;
			}
		}
	}

	class Pulse
	{
		public Action<float> action;
		public float period;
		public float nextTime;
	}

	public event Action<bool> onFocus;
	public event Action<bool> onPause;
	public event Action onQuit;
	event Application.LogCallback logCallback = null;

	public override bool Awake()
	{
		if (!base.Awake())
			return false;

		IgDebugReport.Init();

		if (!IgSteam.i.Start()) {
			Application.Quit();
			return false;
		}

		IgStatistics.StartSession();
		lastLoadedLevel = Application.loadedLevelName;

		Application.targetFrameRate = 60;

		// включить экран может быть необходимым
		Screen.sleepTimeout = SleepTimeout.NeverSleep;

		Util.DontDestroyOnLoad(gameObject);

		float t = gameTime;
		updateTime = float.MaxValue;
		foreach (Pulse p in pulses) {
			p.nextTime = t + UnityEngine.Random.Range(0.0f, p.period);
			IgMath.UpdateMin(ref updateTime, p.nextTime);
		}

		LevelSerializer.storeLevel = IgEncrypt.EncryptedLevelStore;
		LevelSerializer.restoreLevel = IgEncrypt.EncryptedLevelRestore;

		return true;
	}

	static bool needLoadResources = true;

	void Start()
	{
		if (needLoadResources) {
			needLoadResources = false;
			InitResources();
		}
	}

	public static void SkipLoadResources()
	{
		needLoadResources = false;
	}

	public void InitResources()
	{
		StartCoroutine(InitializeResources());
	}

	IEnumerator InitializeResources()
	{
		yield return StartCoroutine(IgResources.i.InitializeBundles());
		yield return StartCoroutine(IgResources.i.InitializeDLC(this));
		IgPreload.Instantiate();
	}

	void Update()
	{
		if (LevelSerializer.IsDeserializing)
			return;

		gameTimeCounter += Time.deltaTime;

		float t = gameTime;
		if (t >= updateTime) {
			updateTime = float.MaxValue;
			LinkedListNode<Pulse> node = pulses.First;
			while (node != null) {
				LinkedListNode<Pulse> next = node.Next;
				Pulse p = node.Value;
				if (p.action != null && p.action.Target != null) {
					if (t >= p.nextTime) {
						Action(p.action, p.period + (t - p.nextTime)); // нужен лаг при запоздании

						while (t >= p.nextTime)
							p.nextTime += p.period;
					}
					IgMath.UpdateMin(ref updateTime, p.nextTime);
				}
				else {
					pulses.Remove(node);
				}
				node = next;
			}
		}
	}

	static void Action(Action<float> _act, float _dt)
	{
		_act(_dt);
	}

	void OnApplicationPause(bool p)
	{
		if (onPause != null)
			onPause(p);
	}

	void OnApplicationFocus(bool f)
	{
		if (onFocus != null)
			onFocus(f);
	}

	void OnApplicationQuit()
	{
		if (!allowQuitting) {
			if (!processQuitting) {
				processQuitting = true;
				Application.CancelQuit();
				StartCoroutine(DelayedQuit());
			}
		}
		else {
			if (onQuit != null)
				onQuit();
		}
	}

	IEnumerator DelayedQuit()
	{
		IgStatistics.EndSession();
		float endTime = Time.time + 5.0f;
		while (IgStatistics.IsProcessing() && Time.time < endTime)
			yield return null;
		allowQuitting = true;
		Application.Quit();
	}

	public static string ReadBuildNumber()
	{
		TextAsset t = (TextAsset)Resources.Load(BuildVersionAsset);
		return t != null ? t.text.Trim() : "<unknown>";
	}

	public static string ReadBundleVersion()
	{
		TextAsset txt = (TextAsset)Resources.Load(BundleVersionNumberAsset);
		return txt != null ? txt.text.Trim() : "1.0";
	}

	public static string ReadBuildString()
	{
		TextAsset t = (TextAsset)Resources.Load(BuildStringAsset);
		return t != null ? t.text.Trim() : "For internal use";
	}

	public static string ReadBuildTag()
	{
		TextAsset t = (TextAsset)Resources.Load(BuildTagAsset);
		return t != null ? t.text.Trim() : string.Empty;
	}

	public static string[] ReadDefines()
	{
		TextAsset txt = (TextAsset)Resources.Load(DefinesAsset);
		if (txt != null) {
			string[] defs = txt.text.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
#if UNITY_STANDALONE_WIN
			IgUtils.ArrayAppend(ref defs, "UNITY_STANDALONE_WIN");
#endif
			return defs;
		}
		return new string[0];
	}

	public IgProgress LoadLevelAsync(string name)
	{
		AsyncOperation op = Application.LoadLevelAsync(name);
		if (op == null)
			return null;
		lastLoadedLevel = name;
		return new IgAsyncOperationProgress(op);
	}

	public static void Vibrate()
	{
		if (BrideRiaOptions.instance.mustVibrate)
			Debug.Log("Vibration");
	}

	public static bool IsSocialAvailable(SocialType social)
	{
		return social == SocialType.FACEBOOK;
	}

	public void RegisterLogCallback(Application.LogCallback callback)
	{
		logCallback += callback;
		Application.RegisterLogCallback(HandleLog);
	}

	void HandleLog(string logString, string stackTrace, LogType type)
	{
		if (logCallback != null)
			logCallback(logString, stackTrace, type);
	}
}
