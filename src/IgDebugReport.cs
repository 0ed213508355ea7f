/*
 * Writes every log message that Unity reports through IgApp into a file in persistentDataPath.
 * Init registers HandleLog before opening the file, so entries arriving earlier are dropped by the
 * null check. Init then starts the IgDebugReportGUI overlay and logs build details. Each entry is
 * flushed as soon as it is written.
 */
using UnityEngine;

using System;
using System.IO;

public class IgDebugReport
{
	public static string logFilePath { get; private set; }
	private static StreamWriter logFile = null;

	public static void Init()
	{
		IgSingletonMonoBehaviourAuto<IgApp>.i.RegisterLogCallback(HandleLog);
		string logTempPath = null;
		var logTempDate = new DateTime();
		// Rotates among error0.log to error4.log. The first missing name is used; otherwise the
		// file written longest ago is used, so with all five present and error2 oldest, error2 is
		// deleted and recreated.
		for (int i = 0; i < 5; i++)
		{
			var filePath = Application.persistentDataPath + "/error" + i + ".log";
			if (!File.Exists(filePath))
			{
				logTempPath = filePath;
				break;
			}

			var fileTime = File.GetLastWriteTime(filePath);
			if (logTempPath == null || fileTime.CompareTo(logTempDate) < 0)
			{
				logTempPath = filePath;
				logTempDate = fileTime;
			}
		}

		if (string.IsNullOrEmpty(logTempPath))
		{
			return;
		}

		if (File.Exists(logTempPath))
		{
			File.Delete(logTempPath);
		}

		logFile = File.CreateText(logTempPath);
		logFilePath = logTempPath;

		IgSingletonMonoBehaviourAuto<IgDebugReportGUI>.i.Inst();
		Debug.Log("Build version: " + IgApp.buildNumber + " (unity " + Application.unityVersion + ")");
		Debug.Log("Build string: " + IgApp.buildString);
		Debug.Log("Build tag: " + IgApp.buildTag);
		Debug.Log("Started : " + DateTime.Now);
	}

	static void HandleLog(string logString, string stackTrace, LogType type)
	{
		if (logFile == null)
		{
			return;
		}

		logFile.WriteLine(type.ToString() + " : " + logString);
		logFile.WriteLine(stackTrace);
		logFile.Flush();
	}
}
