/*
 * Gives IgDebugTimer's Checkpoint and Reset empty bodies, so calls to them do nothing.
 */
using UnityEngine;

public class IgDebugTimer
{
	public void Checkpoint(string name)
	{

	}

	public void Reset(string name)
	{

	}
}
