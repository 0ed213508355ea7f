// Part of the stand-in for the Unity engine: terrains are only named by the game; nothing is drawn.
namespace UnityEngine
{
	public sealed class Terrain : Behaviour
	{
	}

	public sealed class TerrainData : Object
	{
	}
}
