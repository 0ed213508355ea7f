// Replaces the Twitter sign-in and posting API (namespace Twitter). There is no service here: every request ends
// in failure after a frame, and its callback is told so.
using System.Collections;

namespace Twitter
{
	public class RequestTokenResponse
	{
		public string Token;
	}

	public class AccessTokenResponse
	{
		public string Token;
		public string TokenSecret;
		public string UserId;
		public string ScreenName;
	}

	public delegate void RequestTokenCallback(bool success, RequestTokenResponse response);
	public delegate void AccessTokenCallback(bool success, AccessTokenResponse response);
	public delegate void PostTweetCallback(bool success);
	public delegate void GetUserIconCallback(bool success, string iconUrl);

	public static class API
	{
		public static IEnumerator GetRequestToken(string consumerKey, string consumerSecret, RequestTokenCallback callback)
		{
			yield return null;
			callback(false, null);
		}

		/// <summary>Would open the sign-in page in a browser; there is none to open.</summary>
		public static void OpenAuthorizationPage(string requestToken)
		{
		}

		public static IEnumerator GetAccessToken(string consumerKey, string consumerSecret, string requestToken, string pin, AccessTokenCallback callback)
		{
			yield return null;
			callback(false, null);
		}

		public static IEnumerator PostTweet(string text, string consumerKey, string consumerSecret, AccessTokenResponse response, PostTweetCallback callback)
		{
			yield return null;
			callback(false);
		}

		public static IEnumerator PostTweetMedia(string text, byte[] picture, string consumerKey, string consumerSecret, AccessTokenResponse response, PostTweetCallback callback)
		{
			yield return null;
			callback(false);
		}

		public static IEnumerator GetUserIcon(string consumerKey, string consumerSecret, AccessTokenResponse response, GetUserIconCallback callback)
		{
			yield return null;
			callback(false, null);
		}
	}
}
