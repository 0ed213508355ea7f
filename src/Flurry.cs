/*
 * Shapes analytics events as flat key/value string arrays, checks them, and reads the Flurry API
 * key from a Resources text asset. Every public Event method funnels into LogEvent, which adds a
 * UTC timestamp pair except on timed-end events and then hands the array to PushParams for
 * validation. The A-suffixed variants take a plain array instead of params.
 */
using UnityEngine;
using System;
using System.Globalization;

public class Flurry

{
	/// <summary>
	/// ресурс с api-ключом flurry
	/// </summary>
	public static readonly string ApiKeyAsset = "Data/FlurryApiKey";

	public static string AppVersion()
    {
        String s = IgApp.buildNumber + " " + IgApp.buildString;
        // The result is cut to 64 characters, so a 70-character build string keeps only its first
        // 64.
        return s.Length <= 64 ? s : s.Substring(0, 64);
    }

	public static void StartSession()
	{
		    
	}

	private static void LogEvent(string token, string[] prms, TypeOfEvent type)
	{
		// Timed-end events get no timestamp. For the other events the extra pair counts toward the
		// ten-pair limit, so callers can pass at most nine pairs.
		if (type != TypeOfEvent.TimedEnd)
			IgUtils.ArrayAppend(ref prms, "timestamp", DateTime.UtcNow.ToString(CultureInfo.InvariantCulture));

		PushParams(prms);
	}

	public static void Event(string token, params string[] prms)
	{
		LogEvent(token, prms, TypeOfEvent.Single);
	}
	public static void EventA(string token, string[] prms)
	{
		LogEvent(token, prms, TypeOfEvent.Single);
	}

	public static void EventBgn(string token, params string[] prms)
	{
		LogEvent(token, prms, TypeOfEvent.TimedBegin);
	}
	public static void EventBgnA(string token, string[] prms)
	{
		LogEvent(token, prms, TypeOfEvent.TimedBegin);
	}

	public static void EventEnd(string token, params string[] prms)
	{
		LogEvent(token, prms, TypeOfEvent.TimedEnd);
	}
	public static void EventEndA(string token, string[] prms)
	{
		LogEvent(token, prms, TypeOfEvent.TimedEnd);
	}

	private static void PushParams(string[] prms)
	{
		// Keys and values alternate, so 21 strings fail the even check and 22 strings (eleven
		// pairs) fail the limit. Both cases only log an error and return.
		if (prms.Length % 2 != 0)
		{
			Debug.LogError("the number of parameters must be even");
			return;
		}
		if (prms.Length / 2 > 10)
		{
			Debug.LogError("the number of parameters must be less or equal 10");
			return;
		}
	}

	private static void Trace(string fn, string token, string[] prms)
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder("Flurry.", 128);
		sb.Append(fn);
		sb.Append(" '");
		sb.Append(token);
		sb.Append("' { ");
		for (int i = 0; i < prms.Length; i += 2)
		{
			if (i > 0)
				sb.Append(", ");

			sb.Append(prms[i]);
			sb.Append("='");
			sb.Append(prms[i + 1]);
			sb.Append("'");
		}
		sb.Append(" }");
		Debug.Log(sb.ToString());
	}

	public static string ReadApiKey()
	{
		var keyAsset = (TextAsset)Resources.Load(ApiKeyAsset);
		// A missing asset yields an empty string; otherwise surrounding whitespace is trimmed.
		return keyAsset != null ? keyAsset.text.Trim() : string.Empty;
	}

	enum TypeOfEvent
	{
		Single,
		TimedBegin,
		TimedEnd
	}
}
