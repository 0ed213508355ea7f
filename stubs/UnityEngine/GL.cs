// Part of the stand-in for the Unity engine: immediate drawing, graphics and quality settings. Nothing is drawn.
namespace UnityEngine
{
	public sealed class GL
	{
		public const int LINES = 1;
		public const int QUADS = 7;

		public static void Begin(int mode) { }
		public static void End() { }
		public static void Vertex(Vector3 v) { }
		public static void Color(Color c) { }
		public static void PushMatrix() { }
		public static void PopMatrix() { }
		public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
		public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
	}

	public sealed class Graphics
	{
		public static void SetRenderTarget(RenderTexture rt)
		{
			RenderTexture.active = rt;
		}

		public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder)
		{
		}
	}

	public sealed class QualitySettings : Object
	{
		static int level = 3;

		public static string[] names
		{
			// A fixed list of names, unlike Unity, which returns the quality levels set up in the
			// project; the level here starts at index 3.
			get { return new string[] { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" }; }
		}

		public static int GetQualityLevel()
		{
			return level;
		}

		public static void SetQualityLevel(int index)
		{
			level = Mathf.Clamp(index, 0, names.Length - 1);
		}

		public static void IncreaseLevel(bool applyExpensiveChanges)
		{
			SetQualityLevel(level + 1);
		}

		public static void DecreaseLevel(bool applyExpensiveChanges)
		{
			SetQualityLevel(level - 1);
		}
	}

	public sealed class Gizmos
	{
		public static Color color { get; set; } = Color.white;

		public static void DrawLine(Vector3 from, Vector3 to) { }
		public static void DrawWireSphere(Vector3 center, float radius) { }
	}
}
