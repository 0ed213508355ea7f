using UnityEngine;

/// <summary>
/// Kicks the camera back against a shot's direction and brings it back over the duration.
/// </summary>
public class IgCameraRecoil : IgCameraTask
{
	[System.Serializable]
	public class Desc
	{
		public float amplitude = 0.2f;
		public float duration = 0.3f;
	}

	private readonly Desc desc;
	private readonly Vector3 dir;
	private float time;

	public IgCameraRecoil(Desc desc, Vector3 dir)
	{
		this.desc = desc;
		this.dir = dir.normalized;
	}

	public override void OnExecute(float dt)
	{
		time += dt;
		float k = desc.duration > 0f ? Mathf.Clamp01(time / desc.duration) : 1f;
		// The camera clears its shift each frame, so it is set anew every frame.
		camera.state.shift -= dir * desc.amplitude * Mathf.Sin(Mathf.PI * k);
		if (k >= 1f)
		{
			Finish();
		}
	}
}
