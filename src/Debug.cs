/*
 * Routes logging to UnityEngine.Debug. Every log and assert method carries [Conditional], so a
 * call is compiled in only where the calling code defines ENABLE_LOG, or for Assert either
 * ENABLE_LOG or ENABLE_ASSERT. The define above covers only this file. The params overloads join
 * their parts through BuildMessage, which also picks the context object Unity uses to highlight a
 * scene object.
 */
#define ENABLE_LOG

using UnityEngine;
using System.Diagnostics;
using System.Text;

public static class Debug
{
	[Conditional("ENABLE_LOG")]
	public static void Log(object message)
	{
		UnityEngine.Debug.Log(message);
	}

	[Conditional("ENABLE_LOG")]
	public static void Log(object message, UnityEngine.Object context)
	{
		UnityEngine.Debug.Log(message, context);
	}

	[Conditional("ENABLE_LOG")]
	public static void Log(params object[] message)
	{
		UnityEngine.Object context;
		string text = BuildMessage(message, out context);
		UnityEngine.Debug.Log(text, context);
	}

	[Conditional("ENABLE_LOG")]
	public static void LogError(object message)
	{
		UnityEngine.Debug.LogError(message);
	}

	[Conditional("ENABLE_LOG")]
	public static void LogError(object message, UnityEngine.Object context)
	{
		UnityEngine.Debug.LogError(message, context);
	}

	[Conditional("ENABLE_LOG")]
	public static void LogError(params object[] message)
	{
		UnityEngine.Object context;
		string text = BuildMessage(message, out context);
		UnityEngine.Debug.LogError(text, context);
	}

	[Conditional("ENABLE_LOG")]
	public static void LogWarning(object message)
	{
		// message must not be null here, since ToString is called on it before Unity sees it.
		UnityEngine.Debug.LogWarning(message.ToString());
	}

	[Conditional("ENABLE_LOG")]
	public static void LogWarning(object message, UnityEngine.Object context)
	{
		UnityEngine.Debug.LogWarning(message.ToString(), context);
	}

	[Conditional("ENABLE_LOG")]
	public static void LogWarning(params object[] message)
	{
		UnityEngine.Object context;
		string text = BuildMessage(message, out context);
		UnityEngine.Debug.LogWarning(text, context);
	}

	/// <summary>
	/// Two Conditional attributes keep the call when either symbol is defined. A false condition
	/// only logs an error, and execution goes on.
	/// </summary>
	[Conditional("ENABLE_LOG")]
	[Conditional("ENABLE_ASSERT")]
	public static void Assert(bool condition)
	{
		if (!condition)
		{
			UnityEngine.Debug.LogError("Assert false");
		}
	}

	[Conditional("ENABLE_ASSERT")]
	[Conditional("ENABLE_LOG")]
	public static void Assert(bool condition, params object[] message)
	{
		if (!condition)
		{
			UnityEngine.Object context;
			string text = BuildMessage(message, out context);
			UnityEngine.Debug.LogError("ASSERT : " + text, context);
		}
	}

	/// <summary>
	/// Joins parts with " : " and quotes everything except strings and nulls. For example,
	/// ("Spawn", go, 3) gives "Spawn : '&lt;Util.GetRootName of go&gt;' : '3'" with context set to
	/// go. When several GameObjects or Components appear, the last one becomes the context.
	/// </summary>
	public static string BuildMessage(object[] parts, out UnityEngine.Object context)
	{
		context = null;
		var sb = new StringBuilder();
		for (int i = 0; i < parts.Length; i++)
		{
			object part = parts[i];
			if (i > 0)
			{
				sb.Append(" : ");
			}

			if (part is GameObject)
			{
				var go = (GameObject)part;
				sb.Append("'").Append(Util.GetRootName(go)).Append("'");
				context = go;
			}
			else if (part is Component)
			{
				var component = (Component)part;
				// Components show as 'rootname[TypeName]' and become the context themselves rather
				// than their GameObject.
				sb.Append("'").Append(Util.GetRootName(component.gameObject)).Append("[").Append(component.GetType().Name).Append("]").Append("'");
				context = component;
			}
			else if (part is string)
			{
				sb.Append((string)part);
			}
			else if (part == null)
			{
				sb.Append("<null>");
			}
			else
			{
				sb.Append("'").Append(part.ToString()).Append("'");
			}
		}

		return sb.ToString();
	}
}
