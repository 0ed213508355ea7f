// Part of the stand-in for the Unity engine: the application: quitting, paths, platform, levels, log callback.
using System;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;

namespace UnityEngine
{
	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		static LogCallback logCallback;

		public static bool isPlaying
		{
			get { return true; }
		}

		public static bool isEditor
		{
			get { return false; }
		}

		public static RuntimePlatform platform
		{
			get { return RuntimePlatform.WindowsPlayer; }
		}

		public static string unityVersion
		{
			get { return "4.6.9f1"; }
		}

		public static string persistentDataPath
		{
			get { return Engine.persistentDataPath; }
		}

		// The folder of the program; its Resources/ folder holds what Resources.Load reads.
		public static string dataPath
		{
			get { return AppContext.BaseDirectory.TrimEnd('/', '\\'); }
		}

		public static string streamingAssetsPath
		{
			get { return Path.Combine(dataPath, "StreamingAssets"); }
		}

		public static SystemLanguage systemLanguage
		{
			get
			{
				CultureInfo culture = CultureInfo.CurrentUICulture;
				while (!culture.IsNeutralCulture && culture.Parent != culture && !Equals(culture.Parent, CultureInfo.InvariantCulture))
					culture = culture.Parent;
				SystemLanguage lang;
				return Enum.TryParse(culture.EnglishName, out lang) ? lang : SystemLanguage.Unknown;
			}
		}

		public static NetworkReachability internetReachability
		{
			get { return (Engine.networkReachable ?? NetworkInterface.GetIsNetworkAvailable()) ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable; }
		}

		public static string loadedLevelName { get; internal set; } = "";

		public static int targetFrameRate { get; set; } = -1;

		public static void Quit()
		{
			Engine.quitRequested = true;
		}

		public static void CancelQuit()
		{
			Engine.quitCancelled = true;
		}

		/// <summary>
		/// No scene is loaded in this stub, unlike Unity: in a later frame Engine destroys the root
		/// objects not kept across loads and sets loadedLevelName.
		/// </summary>
		public static AsyncOperation LoadLevelAsync(string levelName)
		{
			return Engine.LoadLevelAsync(levelName);
		}

		/// <summary>
		/// Does nothing here, unlike Unity, which opens the URL with the system's default handler.
		/// </summary>
		public static void OpenURL(string url)
		{
		}

		public static void RegisterLogCallback(LogCallback handler)
		{
			logCallback = handler;
		}

		internal static bool HasLogCallback
		{
			get { return logCallback != null; }
		}

		internal static void SendLog(string condition, string stackTrace, LogType type)
		{
			if (logCallback != null)
				logCallback(condition, stackTrace, type);
		}

		internal static void Reset()
		{
			logCallback = null;
			loadedLevelName = "";
		}
	}
}
