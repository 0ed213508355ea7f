/*
 * Measures real time from construction to Dispose. Past 0.2 seconds it logs the lag and a stack
 * trace, so code wrapped in a using block reports slow runs.
 */
using System;
using UnityEngine;

/// <summary>
/// Lag timer test.
/// </summary>
public class IgLagTimer : IDisposable
{
	private const float reportLag = 0.2f;

	private float startTime;

	public IgLagTimer()
	{
		startTime = Time.realtimeSinceStartup;
	}

	public void Dispose()
	{
		float t = Time.realtimeSinceStartup - startTime;
		if (t > reportLag)
		{
			Debug.LogWarning(string.Format("Lag {0} s", t));
			Util.LogStackTrace();
		}
	}
}
