/*
 * Collects errors, asserts and exceptions with their stack traces in lastErrors. While EnableLog
 * is on and the buffer is not empty, it draws them over a blue panel below a ClearLog button.
 * Awake keeps the object across scene loads. Inst must run before drawing, since it builds the
 * rectangles, texture and style; IgDebugReport.Init calls it.
 */
using UnityEngine;
using System;
using System.Text;

public class IgDebugReportGUI : IgSingletonMonoBehaviourAuto<IgDebugReportGUI>
{
	public StringBuilder lastErrors = new StringBuilder();
	Rect rect2;
	Rect rect1;
	Texture2D back;
	GUIStyle gs;

	public override bool Awake()
	{
		if (!base.Awake())
		{
			return false;
		}

		IgSingletonMonoBehaviourAuto<IgApp>.i.RegisterLogCallback(HandleLog);
		Util.DontDestroyOnLoad(gameObject);

		return true;
	}

	bool _enl = false;

	public bool EnableLog
	{
		get
		{
			return _enl;
		}
		set
		{
			_enl = value;
			// Each toggle also appends a line, so turning the log on shows the overlay even before
			// any error arrives.
			lastErrors.Append("GUILog: Enabled = " + _enl.ToString() + "\n \n \n");
		}

	}

	public void Inst()
	{
		// Panel size comes from the screen at Inst time and is not updated after a resize.
		rect2 = new Rect(0, 100, Screen.width, Screen.height - 100);
		rect1 = new Rect(0, 0, 200, 60);
		back = new Texture2D(2, 2);
		var cols = new Color[back.width * back.height];
		IgUtils.ArrayFill(ref cols, Color.blue);
		back.SetPixels(cols);
		back.Apply();
		gs = new GUIStyle();
		gs.fontSize = 20;
	}

	public void OnGUI()
	{
		if (lastErrors.Length == 0)
		{
			return;
		}

		if (!EnableLog)
		{
			return;
		}

		UnityEngine.Color defCol = GUI.color;
		GUI.contentColor = UnityEngine.Color.white;
		if (GUI.Button(rect1, "ClearLog"))
		{
			// A new buffer empties the overlay, which stays hidden until the next error or
			// EnableLog change.
			lastErrors = new StringBuilder();
			return;
		}

		GUI.BeginGroup(rect2);
		GUI.DrawTexture(rect2, back);
		GUI.TextArea(rect2, lastErrors.ToString());
		GUI.EndGroup();

		GUI.contentColor = defCol;
	}

	void HandleLog(string logString, string stackTrace, LogType type)
	{
		switch (type)
		{
			case LogType.Exception:
			case LogType.Error:
			case LogType.Assert:
				lastErrors.Append(logString + "\n" + stackTrace + "\n\n");
				break;
		}
	}
}
