// Replaces the save-game serializer's level save (LevelSerializer and its LevelData): the objects that carry
// StoreInformation are written by UniqueIdentifier.Id with their transform and their components' members, through
// the Serialization round trip; the text passes the storeLevel/restoreLevel hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Serialization;
using UnityEngine;

public static class LevelSerializer
{
	/// <summary>True while a saved level is being restored.</summary>
	public static bool IsDeserializing { get; internal set; }

	/// <summary>The mission written into the next save.</summary>
	public static string missionName;

	/// <summary>Turns the saved text into what is stored, and back.</summary>
	public static Func<string, string> storeLevel;
	public static Func<string, string> restoreLevel;

	public class LevelData
	{
		public string Name;
		public string Mission;
		internal JsonArray Objects;
	}

	/// <summary>The current level's saved state, or null when it can't be written.</summary>
	public static string SerializeLevel(bool urgent, string levelName)
	{
		var writer = new SaveWriter();
		writer.unityReference = Reference;
		var objects = new JsonArray();
		foreach (StoreInformation si in UniqueIdentifier.All.OfType<StoreInformation>().ToArray())
		{
			if (!si)
				continue;
			GameObject go = si.gameObject;
			Transform t = go.transform;
			UniqueIdentifier parent = t.parent != null ? t.parent.GetComponent<UniqueIdentifier>() : null;
			var components = new JsonArray();
			foreach (Component c in si.StoredComponents())
			{
				components.Add(new JsonObject
				{
					["Type"] = SaveTypes.Name(c.GetType()),
					["Data"] = writer.Members(c, c.GetType()),
				});
			}
			objects.Add(new JsonObject
			{
				["Id"] = si.Id,
				["Name"] = go.name,
				["Prefab"] = si.prefabId,
				["Parent"] = parent != null ? parent.Id : null,
				["Active"] = go.activeSelf,
				["Position"] = writer.Write(t.localPosition, typeof(Vector3)),
				["Rotation"] = writer.Write(t.localRotation, typeof(Quaternion)),
				["Scale"] = writer.Write(t.localScale, typeof(Vector3)),
				["Components"] = components,
			});
		}
		var root = new JsonObject
		{
			["Name"] = levelName,
			["Mission"] = missionName,
			["Objects"] = objects,
		};
		string text = root.ToJsonString();
		return storeLevel != null ? storeLevel(text) : text;
	}

	/// <summary>The level and mission of a save, or null when the text is no readable save.</summary>
	public static LevelData DeserializeLevelData(string data)
	{
		try
		{
			string text = restoreLevel != null ? restoreLevel(data) : data;
			JsonObject root = JsonNode.Parse(text).AsObject();
			return new LevelData
			{
				Name = (string)root["Name"],
				Mission = (string)root["Mission"],
				Objects = root["Objects"].AsArray(),
			};
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>A loader that restores the save once its level has been loaded; null for an unreadable save.</summary>
	public static LevelLoader CreateSavedLevelLoader(string data)
	{
		LevelData levelData = DeserializeLevelData(data);
		if (levelData == null)
			return null;
		var go = new GameObject("LevelLoader");
		UnityEngine.Object.DontDestroyOnLoad(go);
		LevelLoader loader = go.AddComponent<LevelLoader>();
		loader.Data = levelData;
		IsDeserializing = true;
		return loader;
	}

	/// <summary>An engine object is saved as the Id of its stored object (and its component's type).</summary>
	internal static JsonNode Reference(UnityEngine.Object o)
	{
		var c = o as Component;
		GameObject go = c != null ? c.gameObject : o as GameObject;
		if (go == null)
			return null;
		var ui = go.GetComponent<UniqueIdentifier>();
		if (ui == null)
			return null;
		var node = new JsonObject { ["$go"] = ui.Id };
		if (c != null)
			node["$c"] = SaveTypes.Name(c.GetType());
		return node;
	}
}
