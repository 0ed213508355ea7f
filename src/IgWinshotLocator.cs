/*
 * Holds four poses stored relative to its own transform; index 3 is the camera pose exposed
 * through cameraPose. GetPose converts a stored pose to world space, and SetPose converts a world
 * pose back into local form. Every instance adds itself to the static locators array on Awake and
 * removes itself on OnDestroy.
 */
using System;

using UnityEngine;

public class IgWinshotLocator : MonoBehaviour
{
    [Serializable]
    public class Pose
    {
        public Vector3 position = Vector3.zero;
        public Quaternion rotation = Quaternion.identity;
    }
    
    /// <summary>
    /// Position goes through TransformPoint, so the transform's scale applies. Rotation is the
    /// stored rotation times the transform's rotation, normalized.
    /// </summary>
    public Pose GetPose(int _i)
    {
        if(_i < 0 || _i >= poses.Length)
        {
            throw new System.ArgumentOutOfRangeException("_i=" + _i);
        }
        if(poses[_i] == null)
        {
            throw new System.NullReferenceException("poses[" + _i + "]==null");
        }

        return new Pose()
        {
            position = transform.TransformPoint(poses[_i].position),
            rotation = IgMath.Normalized(poses[_i].rotation * transform.rotation)
        };
    }

    /// <summary>
    /// The inverse of GetPose, so a pose set here reads back the same apart from normalization.
    /// There is no range check here, so a bad index throws IndexOutOfRangeException from the array
    /// access.
    /// </summary>
    public void SetPose(int _i, Pose _p)
    {
        if(poses[_i] == null)
            poses[_i] = new Pose();

        poses[_i].position = transform.InverseTransformPoint(_p.position);
        poses[_i].rotation = IgMath.Normalized(_p.rotation * Quaternion.Inverse(transform.rotation));
    }

    public Pose cameraPose
    {
        get {return GetPose(3);}
        set {SetPose(3, value);}
    }

    /// <summary>
    /// Defaults to four poses; the length can be changed in the inspector, and GetPose checks
    /// against it.
    /// </summary>
    [SerializeField] Pose[] poses = new Pose[] {new Pose(), new Pose(), new Pose(), new Pose()};
    public int fov = 60;

    public readonly int posesCount = 4;
    public readonly int unitPosesCount = 3;

    public static IgWinshotLocator[] locators = new IgWinshotLocator[0];

	void Awake()
    {
        IgUtils.ArrayAppendUnique<IgWinshotLocator>(ref locators, this);	
    }

    void OnDestroy()
    {
        IgUtils.ArrayRemove<IgWinshotLocator>(ref locators, this);
    }
}
