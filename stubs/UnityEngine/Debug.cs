// Part of the stand-in for the Unity engine: the log, written to the console and to the registered log callback.
using System;

namespace UnityEngine
{
	public static class Debug
	{
		public static void Log(object message) { Write(message, LogType.Log); }
		public static void Log(object message, Object context) { Write(message, LogType.Log); }
		public static void LogWarning(object message) { Write(message, LogType.Warning); }
		public static void LogWarning(object message, Object context) { Write(message, LogType.Warning); }
		public static void LogError(object message) { Write(message, LogType.Error); }
		public static void LogError(object message, Object context) { Write(message, LogType.Error); }

		public static void LogException(Exception exception)
		{
			LogException(exception, null);
		}

		public static void LogException(Exception exception, Object context)
		{
			string text = exception.GetType().Name + ": " + exception.Message;
			// The whole exception, with its inner ones, as the engine's console shows it.
			Console.Error.WriteLine(exception.ToString());
			Application.SendLog(text, exception.StackTrace ?? "", LogType.Exception);
		}

		static void Write(object message, LogType type)
		{
			string text = message != null ? message.ToString() : "Null";
			if (type == LogType.Log)
				Console.WriteLine(text);
			else
				Console.Error.WriteLine(text);
			Application.SendLog(text, Application.HasLogCallback ? Environment.StackTrace : "", type);
		}
	}
}
