/*
 * Returns a new IgDebugTimer on each call and does not use the id.
 */
using UnityEngine;

public static class IgDebug
{
	public static IgDebugTimer Timer(string id)
	{
		return new IgDebugTimer();
	}
}
