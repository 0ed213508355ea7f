// Part of the stand-in for the Unity engine: particle systems keep their settings; none is emitted.
namespace UnityEngine
{
	public class ParticleSystem : Component
	{
		public float duration = 5f;
		public float startDelay;

		// No particle is ever emitted, so a system is never playing nor alive.
		public bool isPlaying { get { return false; } }

		public void Play() { }
		public void Play(bool withChildren) { }
		public void Stop() { }
		public void Clear() { }
		public bool IsAlive() { return false; }
		public bool IsAlive(bool withChildren) { return false; }
	}
}
