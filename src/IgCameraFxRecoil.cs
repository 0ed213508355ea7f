/*
 * Queues a camera recoil thread in the given direction each time Fire is called.
 */
using UnityEngine;

public class IgCameraFxRecoil : MonoBehaviour
{
    public IgCameraRecoil.Desc parameters;

    public void Fire(Vector3 dir)
    {
        IgCamera.instance.AddThread(new IgCameraRecoil(parameters, dir));
    }
}
