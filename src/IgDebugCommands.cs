/*
 * Logs Util.GetRootName for each AudioSource that is enabled and set to play on awake. It searches
 * down from every root object of the loaded scenes and includes inactive children, so starting
 * only from roots lists each source once.
 */
using UnityEngine;

/// <summary>
// Common commands for Unity console
/// </summary>
public static class IgDebugCommands
{
	public static void LogAudioSources()
	{
		var objects = GameObject.FindSceneObjectsOfType(typeof(GameObject));
		foreach (var o in objects)
		{
			var obj = o as GameObject;
			if (obj.transform.parent != null)
			{
				continue;
			}

			var sources = obj.GetComponentsInChildren<AudioSource>(true);
			foreach (var s in sources)
			{
				if (!s.playOnAwake)
				{
					continue;
				}

				if (!s.enabled)
				{
					continue;
				}

				Debug.Log(Util.GetRootName(s.gameObject));
			}
		}
	}
}
