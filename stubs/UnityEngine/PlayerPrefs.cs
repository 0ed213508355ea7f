// Part of the stand-in for the Unity engine: PlayerPrefs, kept in a file under Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		// Each value is an int, a float or a string; the file holds them with their kinds.
		static Dictionary<string, object> prefs;

		static string FilePath
		{
			get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); }
		}

		static Dictionary<string, object> Prefs
		{
			get
			{
				if (prefs == null)
					prefs = Read();
				return prefs;
			}
		}

		static Dictionary<string, object> Read()
		{
			Dictionary<string, object> d = new Dictionary<string, object>();
			if (!File.Exists(FilePath))
				return d;
			using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(FilePath)))
			{
				foreach (JsonProperty p in doc.RootElement.EnumerateObject())
				{
					JsonElement kind = p.Value[0], value = p.Value[1];
					if (kind.GetString() == "int")
						d[p.Name] = value.GetInt32();
					else if (kind.GetString() == "float")
						d[p.Name] = value.GetSingle();
					else
						d[p.Name] = value.GetString();
				}
			}
			return d;
		}

		public static void Save()
		{
			if (prefs == null)
				return;
			Dictionary<string, object[]> d = new Dictionary<string, object[]>();
			foreach (KeyValuePair<string, object> p in prefs)
				d[p.Key] = new object[] { p.Value is int ? "int" : p.Value is float ? "float" : "string", p.Value };
			File.WriteAllText(FilePath, JsonSerializer.Serialize(d));
		}

		// Drops what is held in memory; the next read comes from the file.
		internal static void Forget()
		{
			prefs = null;
		}

		public static bool HasKey(string key)
		{
			return Prefs.ContainsKey(key);
		}

		public static void DeleteKey(string key)
		{
			Prefs.Remove(key);
		}

		static T Get<T>(string key, T defaultValue)
		{
			object v;
			return Prefs.TryGetValue(key, out v) && v is T ? (T)v : defaultValue;
		}

		public static int GetInt(string key) { return Get(key, 0); }
		public static int GetInt(string key, int defaultValue) { return Get(key, defaultValue); }
		public static float GetFloat(string key) { return Get(key, 0f); }
		public static string GetString(string key) { return Get(key, ""); }
		public static string GetString(string key, string defaultValue) { return Get(key, defaultValue); }
		public static void SetInt(string key, int value) { Prefs[key] = value; }
		public static void SetFloat(string key, float value) { Prefs[key] = value; }
		public static void SetString(string key, string value) { Prefs[key] = value ?? ""; }
	}
}
