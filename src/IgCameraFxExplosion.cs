/*
 * Queues a camera explosion thread from its parameters, either on Start when autoPlay is set or
 * whenever Fire is called.
 */
using UnityEngine;

public class IgCameraFxExplosion : MonoBehaviour
{
    public bool autoDelete;
    public IgCameraExplosion.Desc parameters;
    public bool autoPlay = true;

    void Start()
    {
        if (autoPlay)
            Fire();
    }

    public void Fire()
    {
        IgCamera.instance.AddThread(new IgCameraExplosion(parameters));
        if (autoDelete)
            DestroyImmediate(this);
    }
}
