// Part of the stand-in for the Unity engine: the immediate-mode GUI. Nothing is drawn and nothing is clicked.
namespace UnityEngine
{
	public class GUIStyle
	{
		public int fontSize { get; set; }
	}

	public sealed class GUILayoutOption
	{
	}

	public class GUI
	{
		public static Color color { get; set; } = Color.white;
		public static Color contentColor { get; set; } = Color.white;

		public static bool Button(Rect position, string text) { return false; }
		public static void Box(Rect position, string text) { }
		public static void DrawTexture(Rect position, Texture image) { }
		public static string TextArea(Rect position, string text) { return text; }
		public static void BeginGroup(Rect position) { }
		public static void EndGroup() { }
	}

	public class GUILayout
	{
		public static bool Button(string text, params GUILayoutOption[] options) { return false; }
		public static void Label(string text, params GUILayoutOption[] options) { }
		public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) { return value; }
	}

	// Base of the engine's text-on-screen components.
	public class GUIElement : Behaviour
	{
	}

	public sealed class GUIText : GUIElement
	{
	}

	public sealed class TextMesh : Component
	{
	}
}
