// Replaces the save-game serializer's LevelLoader: kept across the level load, it restores the saved objects
// (matched by UniqueIdentifier.Id, missing ones made from the registered prefab they were made from), sends them OnDeserialized and
// then calls onFinish.
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Serialization;
using UnityEngine;

public class LevelLoader : MonoBehaviour
{
	public LevelSerializer.LevelData Data;
	public Action<bool> onFinish;

	readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
	readonly Dictionary<string, GameObject> byId = new Dictionary<string, GameObject>();
	readonly List<GameObject> restored = new List<GameObject>();
	GameObject levelMarker;
	bool done;

	void Awake()
	{
		// Not kept across loads: once it is gone, the saved level has replaced the old one.
		levelMarker = new GameObject("LevelLoaderMarker");
	}

	/// <summary>Starts a new prefab set for the saved objects that the level lacks.</summary>
	public void InitAllPrefabs()
	{
		prefabs.Clear();
	}

	public void AddResourcesPrefab(UnityEngine.Object prefab)
	{
		var go = prefab as GameObject;
		UniqueIdentifier ui = go != null ? go.GetComponent<UniqueIdentifier>() : null;
		if (ui != null && ui.prefabId != null)
			prefabs[ui.prefabId] = go;
	}

	void Update()
	{
		if (done || levelMarker)
			return;
		done = true;
		bool ok = false;
		try
		{
			Restore();
			ok = true;
		}
		finally
		{
			LevelSerializer.IsDeserializing = false;
			Destroy(gameObject);
			if (ok)
				SendDeserialized();
			if (onFinish != null)
				onFinish(ok);
		}
	}

	void OnDestroy()
	{
		if (!done)
			LevelSerializer.IsDeserializing = false;
		if (levelMarker)
			Destroy(levelMarker);
	}

	void Restore()
	{
		foreach (UniqueIdentifier ui in UniqueIdentifier.All.ToArray())
		{
			if (ui is StoreInformation && ui)
				byId[ui.Id] = ui.gameObject;
		}
		var saved = new HashSet<string>();
		foreach (JsonNode o in Data.Objects)
		{
			string id = (string)o["Id"];
			saved.Add(id);
			if (byId.ContainsKey(id))
				continue;
			// Made again from the prefab it came from; without one the object stays lost.
			string prefabId = (string)o["Prefab"];
			GameObject prefab;
			if (prefabId == null || !prefabs.TryGetValue(prefabId, out prefab))
				continue;
			var go = (GameObject)Instantiate(prefab);
			go.name = (string)o["Name"];
			var si = go.GetComponent<StoreInformation>();
			if (!si)
				si = go.AddComponent<StoreInformation>();
			si.Id = id;
			byId[id] = go;
		}
		// Stored objects of the level that the save doesn't hold were gone when it was written.
		foreach (KeyValuePair<string, GameObject> pair in byId)
		{
			if (!saved.Contains(pair.Key))
				Destroy(pair.Value);
		}

		var reader = new SaveReader();
		reader.unityReference = Find;
		foreach (JsonNode o in Data.Objects)
		{
			GameObject go;
			if (!byId.TryGetValue((string)o["Id"], out go))
				continue;
			Transform t = go.transform;
			string parent = (string)o["Parent"];
			GameObject p;
			if (parent != null && byId.TryGetValue(parent, out p))
				t.parent = p.transform;
			t.localPosition = (Vector3)reader.Read(o["Position"], typeof(Vector3), null);
			t.localRotation = (Quaternion)reader.Read(o["Rotation"], typeof(Quaternion), null);
			t.localScale = (Vector3)reader.Read(o["Scale"], typeof(Vector3), null);
			foreach (JsonNode c in o["Components"].AsArray())
			{
				Type type = SaveTypes.Find((string)c["Type"]);
				Component component = go.GetComponent(type);
				if (!component)
					component = go.AddComponent(type);
				reader.Fill(c["Data"].AsObject(), component, type);
			}
			go.SetActive((bool)o["Active"]);
			restored.Add(go);
		}
	}

	// The restored objects' scripts hear OnDeserialized, in the save's order.
	void SendDeserialized()
	{
		foreach (GameObject go in restored)
			if (go)
				go.SendMessage("OnDeserialized", SendMessageOptions.DontRequireReceiver);
	}

	object Find(JsonObject o, Type type)
	{
		GameObject go;
		if (!byId.TryGetValue((string)o["$go"], out go))
			return null;
		JsonNode c;
		if (o.TryGetPropertyValue("$c", out c))
			return go.GetComponent(SaveTypes.Find((string)c));
		return typeof(Component).IsAssignableFrom(type) ? (object)go.GetComponent(type) : go;
	}
}
