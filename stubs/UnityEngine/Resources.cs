// Part of the stand-in for the Unity engine: Resources, read from the Resources folder beside the program.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public static class Resources
	{
		static string Root
		{
			get { return Path.Combine(AppContext.BaseDirectory, "Resources"); }
		}

		public static Object Load(string path)
		{
			return Load(path, typeof(Object));
		}

		// A prefab registered under the path (Engine.Prefab), else the file: the path as given, else the same
		// name with any extension; every file is a TextAsset.
		public static Object Load(string path, Type systemTypeInstance)
		{
			GameObject prefab;
			if (Engine.resourcePrefabs.TryGetValue(path, out prefab))
				return systemTypeInstance.IsAssignableFrom(typeof(GameObject)) ? prefab : null;
			if (!systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
				return null;
			string file = Path.Combine(Root, path);
			if (!File.Exists(file))
			{
				string dir = Path.GetDirectoryName(file);
				if (!Directory.Exists(dir))
					return null;
				string[] found = Directory.GetFiles(dir, Path.GetFileName(file) + ".*");
				if (found.Length == 0)
					return null;
				file = found[0];
			}
			TextAsset asset = new TextAsset(File.ReadAllBytes(file));
			asset.name = Path.GetFileNameWithoutExtension(path);
			return asset;
		}

		public static Object[] FindObjectsOfTypeAll(Type type)
		{
			return Object.FindObjectsOfType(type);
		}

		public static void UnloadAsset(Object assetToUnload)
		{
		}

		public static AsyncOperation UnloadUnusedAssets()
		{
			return new AsyncOperation { isDone = true, progress = 1f };
		}
	}

	public class TextAsset : Object
	{
		readonly byte[] data;

		internal TextAsset(byte[] data)
		{
			this.data = data;
		}

		public string text
		{
			get { return new UTF8Encoding(false).GetString(data).TrimStart('\uFEFF'); }
		}

		public byte[] bytes
		{
			get { return data; }
		}
	}
}
