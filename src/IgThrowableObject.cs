using UnityEngine;

/// <summary>
/// A thrown object (a grenade) that carries a damage task's effects to the target: it flies from
/// where it was held to the target, fires there, and finishes once its finish time has passed.
/// </summary>
public abstract class IgThrowableObject : MonoBehaviour
{
	// Flight time in seconds and the top of the arc above the straight line.
	const float flightTime = 0.6f;
	const float arcHeight = 2f;

	[HideInInspector]
	public IgAiTaskDoDamage task;

	Vector3 startPosition;
	Vector3 endPosition;
	float time;
	bool fired;
	float timeToFinish;

	/// <summary>
	/// Throws a copy of the held prefab for the task.
	/// </summary>
	public static IgThrowableObject Create(IgThrowableObject prefab, IgAiTaskDoDamage task)
	{
		Transform t = prefab.transform;
		IgThrowableObject obj = (IgThrowableObject)Instantiate(prefab, t.position, t.rotation);
		obj.task = task;
		obj.startPosition = t.position;
		obj.endPosition = task.targetUnit ? task.targetUnit.position : IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenterWithHeight(task.targetCell);
		obj.OnStart();
		return obj;
	}

	public virtual void OnStart() { }
	public virtual void OnFire() { }
	public virtual void OnFinish() { }

	/// <summary>
	/// Seconds after firing before OnFinish; 0 until set.
	/// </summary>
	protected void SetTimeToFinish(float seconds)
	{
		timeToFinish = seconds;
	}

	void Update()
	{
		time += Time.deltaTime;
		if (!fired)
		{
			float k = Mathf.Clamp01(time / flightTime);
			Vector3 p = Vector3.Lerp(startPosition, endPosition, k);
			p.y += arcHeight * 4f * k * (1f - k);
			transform.position = p;
			if (k >= 1f)
			{
				fired = true;
				time = 0f;
				OnFire();
			}
		}
		else if (time >= timeToFinish)
		{
			enabled = false;
			OnFinish();
		}
	}
}
