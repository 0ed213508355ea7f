/*
 * Marker component: Add attaches one to a GameObject only when none is present, and Check reports
 * whether one is present.
 */
using UnityEngine;

[AddComponentMenu("IG/Object Without Contour")]
public class IgObjectWithoutContour : MonoBehaviour
{
    public static void Add(GameObject obj)
    {
        IgObjectWithoutContour[] scripts = obj.GetComponents<IgObjectWithoutContour>();
        if(scripts != null && scripts.Length > 0)
        {
            return;
        }
        
        obj.AddComponent<IgObjectWithoutContour>();
    }
        
    public static bool Check(GameObject obj)
    {
        IgObjectWithoutContour[] scripts = obj.GetComponents<IgObjectWithoutContour>();
        return scripts != null && scripts.Length > 0;
    }
}
