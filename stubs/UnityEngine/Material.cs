// Part of the stand-in for the Unity engine: materials, shaders and textures. Nothing is drawn;
// they keep what is set on them, and textures are blank.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum TextureFormat
	{
		Alpha8 = 1,
		ARGB4444 = 2,
		RGB24 = 3,
		RGBA32 = 4,
		ARGB32 = 5
	}

	public enum FilterMode
	{
		Point = 0,
		Bilinear = 1,
		Trilinear = 2
	}

	public enum RenderTextureFormat
	{
		ARGB32 = 0,
		Depth = 1,
		Default = 7
	}

	public enum RenderTextureReadWrite
	{
		Default = 0,
		Linear = 1,
		sRGB = 2
	}

	public class Shader : Object
	{
		public static int globalMaximumLOD { get; set; } = int.MaxValue;
		public int maximumLOD { get; set; } = int.MaxValue;

		// Shaders are known by name; the same name gives the same shader.
		static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

		public static Shader Find(string name)
		{
			Shader s;
			if (!shaders.TryGetValue(name, out s))
			{
				s = new Shader();
				s.name = name;
				shaders[name] = s;
			}
			return s;
		}
	}

	public class Material : Object
	{
		Dictionary<string, object> properties = new Dictionary<string, object>();

		public Shader shader { get; set; }

		public Material(Shader shader)
		{
			this.shader = shader;
		}

		public Material(Material source)
		{
			shader = source.shader;
			name = source.name;
			properties = source.properties;
		}

		public Color color
		{
			get { return GetColor("_Color"); }
			set { SetColor("_Color", value); }
		}

		public Texture mainTexture
		{
			get { return GetTexture("_MainTex"); }
			set { SetTexture("_MainTex", value); }
		}

		public Vector2 mainTextureOffset
		{
			get { return GetTextureOffset("_MainTex"); }
			set { SetTextureOffset("_MainTex", value); }
		}

		public Vector2 mainTextureScale
		{
			get { return GetTextureScale("_MainTex"); }
			set { SetTextureScale("_MainTex", value); }
		}

		// A change makes a new table, so a copy made by Instantiate never shares one that changes.
		void Set(string key, object value)
		{
			Dictionary<string, object> changed = new Dictionary<string, object>(properties);
			changed[key] = value;
			properties = changed;
		}

		T Get<T>(string key, T fallback)
		{
			object v;
			return properties.TryGetValue(key, out v) ? (T)v : fallback;
		}

		public bool HasProperty(string propertyName) { return properties.ContainsKey(propertyName); }

		public Color GetColor(string propertyName) { return Get(propertyName, Color.white); }
		public void SetColor(string propertyName, Color color) { Set(propertyName, color); }
		public void SetFloat(string propertyName, float value) { Set(propertyName, value); }
		public Texture GetTexture(string propertyName) { return Get<Texture>(propertyName, null); }
		public void SetTexture(string propertyName, Texture texture) { Set(propertyName, texture); }
		public Vector2 GetTextureOffset(string propertyName) { return Get(propertyName + "_Offset", Vector2.zero); }
		public void SetTextureOffset(string propertyName, Vector2 offset) { Set(propertyName + "_Offset", offset); }
		public Vector2 GetTextureScale(string propertyName) { return Get(propertyName + "_Scale", Vector2.one); }
		public void SetTextureScale(string propertyName, Vector2 scale) { Set(propertyName + "_Scale", scale); }

		// Nothing is drawn.
		public bool SetPass(int pass)
		{
			return true;
		}
	}

	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
	}

	public class Texture2D : Texture
	{
		public Texture2D(int width, int height) : this(width, height, TextureFormat.ARGB32, true)
		{
		}

		public Texture2D(int width, int height, TextureFormat format, bool mipmap)
		{
			this.width = width;
			this.height = height;
		}

		public void SetPixels(Color[] colors)
		{
		}

		// Nothing is uploaded.
		public void Apply()
		{
		}

		// Nothing is rendered, so the pixels read stay blank.
		public void ReadPixels(Rect source, int destX, int destY)
		{
		}

		// Nothing is encoded here: the bytes are empty.
		public byte[] EncodeToPNG()
		{
			return new byte[0];
		}

		// No image decoder here: the texture keeps its size and reports failure.
		public bool LoadImage(byte[] data)
		{
			return false;
		}
	}

	public class RenderTexture : Texture
	{
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
		{
			this.width = width;
			this.height = height;
		}

		public static RenderTexture active { get; set; }
	}
}
