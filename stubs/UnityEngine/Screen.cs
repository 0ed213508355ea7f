// Part of the stand-in for the Unity engine: one fixed screen.
namespace UnityEngine
{
	public struct Resolution
	{
		public int width { get; set; }
		public int height { get; set; }
		public int refreshRate { get; set; }
	}

	public sealed class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	public sealed class Screen
	{
		/// <summary>
		/// Fixed at 1280 by 720 here; Unity reports the real screen size.
		/// </summary>
		public static int width { get { return 1280; } }
		public static int height { get { return 720; } }

		public static Resolution currentResolution
		{
			get
			{
				Resolution r = new Resolution();
				r.width = width;
				r.height = height;
				r.refreshRate = 60;
				return r;
			}
		}

		public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
		public static bool showCursor { get; set; } = true;
	}
}
