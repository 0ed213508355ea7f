// Part of the stand-in for the Unity engine: lights keep their settings; nothing is lit.
namespace UnityEngine
{
	public class Light : Behaviour
	{
		public int cullingMask = -1;
	}
}
