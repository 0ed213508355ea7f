using UnityEngine;

[AddComponentMenu("IG/FX/Platform Dependent Light")]
[RequireComponent (typeof (Light))]
public class IgPlatformDependentLight : MonoBehaviour
{
    #if UNITY_WEBPLAYER || UNITY_FLASH || UNITY_STANDALONE || UNITY_STANDALONE_WIN || UNITY_STANDALONE_OSX || UNITY_NACL
    private const bool lightEnabled = true;
    #else
    private const bool lightEnabled = false;
    #endif

    public bool deactivateOnStart = false;

    void Awake()
    {
        if(deactivateOnStart) {
             gameObject.SetActiveSafe(false);
        }

        if (light == null) {
            return;
        }

        light.enabled = lightEnabled;
    }
}
