/*
 * Animates three objects around an ellipse with x radius a and y radius b. RotateLeft and
 * RotateRight shift which object sits at the center, left and right points, lock UI input and
 * start a timed move. LateUpdate interpolates each object's angle and sets its position and z
 * rotation from it. At the end it snaps all three to their resting angles fil, 0 and fir, unlocks
 * input and fires onEnd. onBegin and onEnd are one-shot: each is cleared after it runs.
 */
using UnityEngine;


[ExecuteInEditMode]
public class IgTeamCarousel : MonoBehaviour
{
    public GameObject centerPoint;
    public GameObject rightPoint;
    public GameObject leftPoint;

	public float b = 1.0f;
	public float a = 0.5f;

    public int fil = -45;
    public int fir = 45;

    public bool useSimmetrical = true;

    public float rotation_time = 0.2f;
    float now_time = 0f;

    private int old_fil;
    private int old_fir;
    
    private bool leftrot = true;

    private bool isRotating = false;

    public bool IsRotating
    {
        get { return isRotating; }
    }

    public System.Action onBegin;
    public System.Action onEnd;

    /// <summary>
    /// Ignored while a rotation runs, so each LockInput here is matched by the single UnlockInput
    /// at the end.
    /// </summary>
    public void RotateLeft()
    {
        if (isRotating)
        {
            return;
        }
        // The old right object becomes the center, the old center becomes the left and the old
        // left becomes the right.
        GameObject tempObj = leftPoint;

        leftPoint = centerPoint;
        centerPoint = rightPoint;
        rightPoint = tempObj;

        UIManager.instance.LockInput();
        leftrot = true;

        now_time = 0f;
        isRotating = true;

        if (onBegin != null)
        {
            onBegin();
            onBegin = null;
        }
    }

    public void RotateRight()
    {
        if (isRotating)
        {
            return;
        }

        GameObject tempObj = rightPoint;

        rightPoint = centerPoint;
        centerPoint = leftPoint;
        leftPoint = tempObj;

        UIManager.instance.LockInput();
        leftrot = false;

        now_time = 0f;
        isRotating = true;

        if (onBegin != null)
        {
            onBegin();

            onBegin = null;
        }
    }
	
    public void LateUpdate()
    {
        if (isRotating)
        {
            if (leftrot)
            {
                // Each angle goes from the object's previous resting angle to its new one. The new
                // center moves from fir to 0 and the new left from 0 to fil. The new right travels
                // from 360 + fil, the old left's angle taken a full turn on, down to fir, crossing
                // the far side of the ellipse. With fil -45 and fir 45, that is 315 down to 45.
                float deg = fir * (1f - Mathf.Clamp01(now_time / rotation_time));

				centerPoint.transform.localPosition = new Vector3(a * Mathf.Cos(deg * Mathf.Deg2Rad), b * Mathf.Sin(deg * Mathf.Deg2Rad), 0);
                centerPoint.transform.localRotation = Quaternion.Euler(0, 0, deg);
                
                deg = fil * Mathf.Clamp01(now_time / rotation_time);

				leftPoint.transform.localPosition = new Vector3(a * Mathf.Cos(deg * Mathf.Deg2Rad), b * Mathf.Sin(deg * Mathf.Deg2Rad), 0);
                leftPoint.transform.localRotation = Quaternion.Euler(0, 0, deg);

                deg = fir + (360 + fil - fir) * (1f - Mathf.Clamp01(now_time / rotation_time));

				rightPoint.transform.localPosition = new Vector3(a * Mathf.Cos(deg * Mathf.Deg2Rad), b * Mathf.Sin(deg * Mathf.Deg2Rad), 0);
                rightPoint.transform.localRotation = Quaternion.Euler(0, 0, deg);
            }
            else
            {
                // Mirror of the left case: the center goes from fil to 0 and the right from 0 to
                // fir. The left goes from fir up to 360 + fil, which is 45 to 315 with the
                // defaults.
                float deg = fil * (1f - Mathf.Clamp01(now_time / rotation_time));

				centerPoint.transform.localPosition = new Vector3(a * Mathf.Cos(deg * Mathf.Deg2Rad), b * Mathf.Sin(deg * Mathf.Deg2Rad), 0);
                centerPoint.transform.localRotation = Quaternion.Euler(0, 0, deg);
                
                deg = fir * Mathf.Clamp01(now_time / rotation_time);

				rightPoint.transform.localPosition = new Vector3(a * Mathf.Cos(deg * Mathf.Deg2Rad), b * Mathf.Sin(deg * Mathf.Deg2Rad), 0);
                rightPoint.transform.localRotation = Quaternion.Euler(0, 0, deg);

                deg = fir + (360 + fil - fir) * Mathf.Clamp01(now_time / rotation_time);

				leftPoint.transform.localPosition = new Vector3(a * Mathf.Cos(deg * Mathf.Deg2Rad), b * Mathf.Sin(deg * Mathf.Deg2Rad), 0);
                leftPoint.transform.localRotation = Quaternion.Euler(0, 0, deg);
            }

            // The pose is drawn before the time advances, so the last animated frame can fall
            // short of the target. The snap below sets the exact resting positions.
            now_time += IgUtils.RealTimeStep();

            if (now_time >= rotation_time)
            {
                isRotating = false;
                UIManager.instance.UnlockInput();
                
				centerPoint.transform.localPosition = new Vector3(a, 0, 0);
                centerPoint.transform.localRotation = Quaternion.identity;

				float fil_radians = fil * Mathf.Deg2Rad;
				leftPoint.transform.localPosition = new Vector3(a * Mathf.Cos(fil_radians), b * Mathf.Sin(fil_radians), 0);
                leftPoint.transform.localRotation = Quaternion.Euler(0, 0, fil);

				float fir_radians = fir * Mathf.Deg2Rad;

				rightPoint.transform.localPosition = new Vector3(a * Mathf.Cos(fir_radians), b * Mathf.Sin(fir_radians), 0);
                rightPoint.transform.localRotation = Quaternion.Euler(0, 0, fir);

                if (onEnd != null)
                {
                    onEnd();
                    onEnd = null;
                }

            }
        }
    }
}
