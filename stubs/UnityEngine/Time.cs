// Part of the stand-in for the Unity engine: the game clock, advanced by the loop's frame step.
namespace UnityEngine
{
	public static class Time
	{
		static float levelLoadTime;

		public static float time { get; private set; }

		public static float deltaTime
		{
			get { return Engine.frameStep * timeScale; }
		}

		public static float realtimeSinceStartup { get; private set; }

		public static float timeScale { get; set; } = 1f;

		public static float timeSinceLevelLoad
		{
			get { return time - levelLoadTime; }
		}

		public static int frameCount { get; private set; }

		internal static void Advance(float step)
		{
			time += step * timeScale;
			realtimeSinceStartup += step;
			frameCount++;
		}

		internal static void LevelLoaded()
		{
			levelLoadTime = time;
		}

		internal static void Reset()
		{
			time = 0f;
			realtimeSinceStartup = 0f;
			frameCount = 0;
			levelLoadTime = 0f;
			timeScale = 1f;
		}
	}
}
