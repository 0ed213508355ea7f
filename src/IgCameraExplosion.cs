using UnityEngine;

/// <summary>
/// Shakes the camera, fading out over the duration.
/// </summary>
public class IgCameraExplosion : IgCameraTask
{
	[System.Serializable]
	public class Desc
	{
		public float amplitude = 0.3f;
		public float duration = 0.5f;
		/// <summary>
		/// Shakes per second.
		/// </summary>
		public float frequency = 15f;
	}

	private readonly Desc desc;
	private float time;

	public IgCameraExplosion(Desc desc)
	{
		this.desc = desc;
	}

	public override void OnExecute(float dt)
	{
		time += dt;
		float k = desc.duration > 0f ? Mathf.Clamp01(time / desc.duration) : 1f;
		float w = time * desc.frequency * 2f * Mathf.PI;
		// The camera clears its shift each frame, so it is set anew every frame.
		camera.state.shift += new Vector3(Mathf.Sin(w), Mathf.Sin(w * 1.3f), Mathf.Cos(w * 0.7f)) * desc.amplitude * (1f - k);
		if (k >= 1f)
		{
			Finish();
		}
	}
}
