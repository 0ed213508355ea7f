using System.Collections;
using System.Collections.Generic;

/// <summary>
/// A coroutine stepped by hand: Process() once a frame runs it to its next yield. A yielded
/// IEnumerator runs inside it first; any other yield waits one frame.
/// </summary>
public class IgCoroutine
{
	readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();

	public IgCoroutine(IEnumerator routine)
	{
		stack.Push(routine);
	}

	/// <summary>
	/// False once the coroutine has ended.
	/// </summary>
	public bool Process()
	{
		while (stack.Count > 0)
		{
			IEnumerator top = stack.Peek();
			if (!top.MoveNext())
			{
				stack.Pop();
				continue;
			}
			IEnumerator nested = top.Current as IEnumerator;
			if (nested == null)
				return true;
			stack.Push(nested);
		}
		return false;
	}
}
