// Part of the stand-in for the Unity engine: the social platform. No service is reached here: the local user
// is never authenticated and every call reports failure.
using System;
using UnityEngine.SocialPlatforms;

namespace UnityEngine.SocialPlatforms
{
	public interface IUserProfile
	{
		string userName { get; }
		string id { get; }
	}

	public interface ILocalUser : IUserProfile
	{
		bool authenticated { get; }
	}

	public interface IAchievement
	{
		string id { get; set; }
	}

	// The platform used when no service is present.
	class LocalPlatform
	{
		class User : ILocalUser
		{
			public string userName { get { return ""; } }
			public string id { get { return "0"; } }
			public bool authenticated { get { return false; } }
		}

		internal class Achievement : IAchievement
		{
			public string id { get; set; } = "";
		}

		readonly ILocalUser user = new User();

		public ILocalUser localUser { get { return user; } }
	}
}

namespace UnityEngine
{
	public static class Social
	{
		static readonly LocalPlatform platform = new LocalPlatform();

		public static ILocalUser localUser { get { return platform.localUser; } }

		public static IAchievement CreateAchievement()
		{
			return new LocalPlatform.Achievement();
		}

		// Not signed in: no achievement comes back.
		public static void LoadAchievements(Action<IAchievement[]> callback)
		{
			if (callback != null)
				callback(new IAchievement[0]);
		}
	}
}

namespace UnityEngine.SocialPlatforms.GameCenter
{
	public class GameCenterPlatform
	{
		public static void ResetAllAchievements(Action<bool> callback)
		{
			if (callback != null)
				callback(false);
		}
	}
}
