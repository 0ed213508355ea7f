// Part of the stand-in for the Unity engine: layer masks and the built-in layer names.
namespace UnityEngine
{
	public struct LayerMask
	{
		int m_Mask;

		// The engine's built-in layers; a project's own layers are not set up here.
		static readonly string[] s_Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water" };

		public int value { get { return m_Mask; } set { m_Mask = value; } }

		public static implicit operator LayerMask(int intVal)
		{
			LayerMask m;
			m.m_Mask = intVal;
			return m;
		}

		// -1 for a name that is not a layer.
		public static int NameToLayer(string layerName)
		{
			for (int i = 0; i < s_Names.Length; i++)
			{
				if (s_Names[i] != null && s_Names[i] == layerName)
					return i;
			}
			return -1;
		}
	}
}
