/*
 * Holds one language's string table in memory and answers text lookups from it. At construction it
 * reads the language list from the ini resource and then loads a forced, saved or default
 * language. Each load replaces the tag table and splits every entry into '|'-separated variants.
 * All lookups trim and upper-case the tag first, and warn if that key is in the unused-tag set.
 * SwitchLanguage loads a new table and then re-runs Localize on every IgLocalize component under
 * each root object in the scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


public class IgLocalization : IgSingletonClassic<IgLocalization>
{
	public string defaultLanguage = "english";
	public string forceLanguage;
	
	

	public class LangDesc
	{
		public string id;
		public string name;
	}
	/// <summary>
	/// One tag's text split on '|', plus the index chosen last time. The index is -1 until a lookup
	/// picks one.
	/// </summary>
	public class Variants
	{
		public string[] variants;
		public int lastVariant = -1;
	}
	
	
	
	List<LangDesc> languages = new List<LangDesc>();	
	Dictionary<string, Variants> tags = new Dictionary<string, Variants>();
	/// <summary>
	/// Stays null until LoadUnused runs, and while it is null CheckUnusedTag does nothing.
	/// </summary>
	HashSet<string> unusedTags;
	bool initialized;

	public List<LangDesc> availableLanguages { get { return languages; } }
	public string currentLanguage { get; private set; }

	public event Action<string> onLoadDictionary;
	
	public IgLocalization()
	{
		Initialize();
	}


	public string GetString(IgLocalizationTag tag)
	{
		return GetString(tag, 0);
	}

	void CheckUnusedTag(string tag)
	{
		if (unusedTags != null)
		{
			if(unusedTags.Contains(tag))
			{
				Debug.LogWarning("Try use unused tag " + tag);
			}
		}
	}
	
	/// <summary>
	/// A non-negative variant wraps around the count: with three variants, a request for 4 gives
	/// index 1. A negative variant asks SelectVariant for a random pick. The chosen index is stored
	/// in lastVariant and is passed along on the next random pick. An unknown tag returns its raw
	/// text unchanged.
	/// </summary>
	public string GetString(IgLocalizationTag tag, int variant)
	{
		if (string.IsNullOrEmpty(tag.tag))
			return "<NO_TAG>";
		
		// Lookups use the trimmed, upper-cased tag, so " menu_start" and "MENU_START" reach the
		// same entry.
		string key = tag.tag.Trim().ToUpper();
		
		CheckUnusedTag(key);
		

		Variants val;
		if (tags.TryGetValue(key, out val))
		{
			if (variant >= 0)
			{
				val.lastVariant = variant % val.variants.Length;
			}
			else
			{
				val.lastVariant = SelectVariant(val);
			}
			return val.variants[val.lastVariant];
		}
		
		return tag.tag;
	}

	/// <summary>
	/// Returns 1 for an empty or unknown tag, so callers can always loop from 0 up to the result.
	/// </summary>
	public int NumberVariants(IgLocalizationTag tag)
	{
		if (string.IsNullOrEmpty(tag.tag))
			return 1;
		
		string key = tag.tag.Trim().ToUpper();

		CheckUnusedTag(key);

		Variants val;
		if (!tags.TryGetValue(key, out val))
			return 1;
		
		return val.variants.Length;
	}
	
	public int SelectVariant(IgLocalizationTag tag)
	{
		if (string.IsNullOrEmpty(tag.tag))
			return 0;

		string key = tag.tag.Trim().ToUpper();
		
		CheckUnusedTag(key);

		Variants val;
		if (!tags.TryGetValue(key, out val))
			return 0;

		return SelectVariant(val);
	}
	int SelectVariant(Variants vars)
	{
		return IgMath.RandomExcept(0, vars.variants.Length, vars.lastVariant);
	}

	public bool IsString(IgLocalizationTag tag)
	{
		if (string.IsNullOrEmpty(tag.tag))
			return false;

		string key = tag.tag.Trim().ToUpper();

		CheckUnusedTag(key);
		
		Variants val;
		return tags.TryGetValue(key, out val);
	}
	

	/// <summary>
	/// LoadIni stores ids upper-cased, so the id is upper-cased before the linear search. Returns
	/// null when no entry matches.
	/// </summary>
	public LangDesc GetLanguage(string id)
	{
		id = id.ToUpper();
		
		foreach(LangDesc l in languages)
		{
			if (l.id == id)
			{
				return l;
			}
		}


		return null;
	}

	public bool SwitchLanguage(string id)
	{
		if (SetLanguage(id))
		{
			//Localize all in scene
			UnityEngine.Object[] objects = GameObject.FindSceneObjectsOfType(typeof(GameObject));
			// Only root objects are passed on, because LocalizeRecursively already visits every
			// descendant, including inactive ones.
			foreach(UnityEngine.Object o in objects)
			{
		    	GameObject go = o as GameObject;
				// Get the root objects
		    	if (go.transform.parent == null)
		    		LocalizeRecursively(go.transform);
			}
			BrideRiaOptions.instance.language = currentLanguage;

			return true;
		}
		return false;
	}
	void LocalizeRecursively(Transform tr)
	{		
		Component[] component = tr.gameObject.GetComponentsInChildren<Component>(true);
		for (int i1=0; i1<component.Length; i1++)
		{
			var localized = component[i1] as IgLocalize;
			if (localized != null)
				localized.Localize();
		}
	}
	
	public static string IniFile(bool full)
	{
		return MkPath("ini.json", full);
	}

	public static string UnusedFile(bool full)
	{
		return MkPath("unused", full);
	}

	public static string StringsFile(string lang, bool full)
	{
		lang = lang.ToUpper().Trim();	
		return MkPath(lang + "/strings.json", full);		
	}
	
	/// <summary>
	/// With full false the path is relative to Resources and has no extension:
	/// StringsFile("english", false) gives "Data/Localization/ENGLISH/strings.json". With full true
	/// it becomes dataPath + "/Resources/Data/Localization/ENGLISH/strings.json.txt".
	/// </summary>
	static string MkPath(string file, bool full)
	{
		string fullFile = string.Empty;
		if (full)
			fullFile = Application.dataPath + "/Resources/";
		fullFile = fullFile + "Data/Localization/" + file;
		if (full)
			fullFile += ".txt";
		return fullFile;
	}


	/// <summary>
	/// Choosing the current language returns true without reloading. currentLanguage and the saved
	/// option change only after LoadLocalization succeeds.
	/// </summary>
	bool SetLanguage(string id)
	{
		LangDesc lang = GetLanguage(id);
		
		if (lang == null)
		{
			Debug.LogWarning("Unknown language: '" + id + "'");			
			return false;
		}
		
		if (lang.id == currentLanguage)
			return true;

		
		if(!LoadLocalization(lang.id))
			return false;
		
		currentLanguage = lang.id;

		IgSingletonClassic<BrideRiaOptions>.i.language = currentLanguage;
		return true;
	}
	
	/// <summary>
	/// The list is cleared only after the JSON decodes, so a missing or unreadable file leaves it
	/// as it was. An entry that fails partway through the loop leaves the list partly filled.
	/// </summary>
	public static bool LoadIni(List<LangDesc> languagesList)
	{
		string file = IniFile(false);
		try
		{
			TextAsset config = (TextAsset)Resources.Load(file);
			if (config == null)
				throw new Exception("can't load resource file");
			ArrayList list = (ArrayList)MiniJSON.jsonDecode(config.text);
			languagesList.Clear();
			foreach (Hashtable c in list)
			{
				LangDesc lang = new LangDesc();				
				lang.id = (c["id"] as string).ToUpper();
				lang.name = c["name"] as string;				
				languagesList.Add(lang);
			}
		}
		catch(Exception e)
		{
			Debug.LogError(file + " : " + e.Message);
			return false;
		}
		return true;
	}

	/// <summary>
	/// The set is created before loading, so after a failure unusedTags is empty or partly filled,
	/// not null.
	/// </summary>
	bool LoadUnused()
	{
		string fileName = UnusedFile(false);
		unusedTags = new HashSet<string>();
		try
		{
			TextAsset config = (TextAsset)Resources.Load(fileName);
			if (config == null)
				throw new Exception("can't load resource file");
			ArrayList list = (ArrayList)MiniJSON.jsonDecode(config.text);

			foreach (object item in list)
			{
				string tag = item as string;
				if (!string.IsNullOrEmpty(tag) && !unusedTags.Contains(tag))
				{
					unusedTags.Add(tag);
				}
			}
		}
		catch(Exception e)
		{
			Debug.LogError(fileName + " : " + e.Message);
			return false;
		}
		return true;
	}
	
	public static Hashtable LoadLocalizationHashtable(string lang)
	{
		if (string.IsNullOrEmpty(lang))
			return null;

		var fileName = StringsFile(lang, false);
		
		TextAsset config = (TextAsset)Resources.Load(fileName);
		if (config == null)
		{
			Debug.LogError(fileName + " : can't load resource file");
			return null;
		}
		
		return (Hashtable)MiniJSON.jsonDecode(config.text);		
	}
	
	/// <summary>
	/// A null table returns false before tags.Clear, which keeps the previous dictionary.
	/// onLoadDictionary fires only after the new tags are in place.
	/// </summary>
	bool LoadLocalization(string lang)
	{
		try
		{
			var node = LoadLocalizationHashtable(lang);
			if (node == null)
				return false;
			
			tags.Clear();
			SetTags(node);

			if (onLoadDictionary != null)
				onLoadDictionary(lang);
		}
		catch(Exception e)
		{
			string fileName = StringsFile(lang, false);
			Debug.LogError(fileName + " : " + e.Message);
			return false;
		}
		
		return true;
	}
	
	public void SetTags(Hashtable data)
	{
		GetTagsFromData(data, tags);
	}

	/// <summary>
	/// "Hi|Hello" becomes two variants. Keys are stored exactly as they appear in the data, with no
	/// trimming or case change. A later duplicate key overwrites an earlier one.
	/// </summary>
	public static void GetTagsFromData(Hashtable data, Dictionary<string, Variants> tt)
	{
		foreach(DictionaryEntry it in data)
		{
			string value = (string)it.Value;
			Variants v = new Variants();
			v.variants = value.Split('|');
			if (v.variants == null || v.variants.Length == 0)
				continue;
			
			v.lastVariant = -1;
			tt[(string)it.Key] = v;
		}		
	}
	
	/// <summary>
	/// Tries forceLanguage first, then the language saved in BrideRiaOptions, and falls back to
	/// defaultLanguage if that cannot be set.
	/// </summary>
	void Initialize()
	{
		if (initialized)
			return;

		LoadIni(languages);

		string useLanguage = forceLanguage;

		if (string.IsNullOrEmpty(useLanguage))
			useLanguage = IgSingletonClassic<BrideRiaOptions>.instance.language;

		if (!SetLanguage(useLanguage))
			SetLanguage(defaultLanguage);

		initialized = true;
	}
}
