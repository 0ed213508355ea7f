/*
 * Places an object against the edges or centre of an orthographic camera's view, in the editor as
 * well as at runtime. UpdateAlign computes each axis from the chosen edge, using the camera's
 * orthographicSize as the half-height and scaling it by screen width over height for the
 * half-width. The offset is either in world units or, in percent mode, in fractions of those
 * half-extents. The result can be shifted by the camera position, given a z relative to the
 * camera, and snapped to a grid of correctSize units. SetCamera and UpdateAlign call each other,
 * but UpdateAlign only calls back into SetCamera when no camera is set.
 */
using UnityEngine;

[ExecuteInEditMode]
public class IgPlacement : MonoBehaviour, IUseCamera
{
    public OnWidth widthAlign = OnWidth.NONE;
    public OnHeight heightAlign = OnHeight.NONE;
    /// <summary>
    /// When true, xalign and yalign are fractions of the view's half-width and half-height rather
    /// than world offsets.
    /// </summary>
    public bool usePercentPosition = false;
    public float xalign = 0.0f;
    public float yalign = 0.0f;
    public bool useZCameraOffset = false;
    /// <summary>
    /// Clamps the result to within the camera's half-extents.
    /// </summary>
    public bool notOutScreen = false;
    public bool correctPosition = false;
    public bool correctPositionsInChildren = false;

    private bool wasStarted;

    /// <summary>
    /// Setting either align property repositions the object at once.
    /// </summary>
    public float Xalign
    {
        get
        {
            return xalign;
        }
        set
        {
            xalign = value;
            UpdateAlign();
        }
    }

    public float Yalign
    {
        get
        {
            return yalign;
        }
        set
        {
            yalign = value;
            UpdateAlign();
        }
    }


	public Camera plCamera = null;
    public float zcameraOffset = 1.0f;   //Цель - смещение в качестве расстояния до объекта, на котором он появится на экране (когда zcameraOffset == 1)
    public bool useCameraCenter = true;
    /// <summary>
    /// Grid step, in local units, used by CorrectPosition.
    /// </summary>
    public int correctSize = 4;

    public enum OnWidth
    {
        NONE,
        LEFT,
        CENTER,
        RIGHT
    }

    public enum OnHeight
    {
        NONE,
        UP,
        CENTER,
        DOWN
    }


    void Start()
    {
        if (this.wasStarted)
            return;
        this.wasStarted = true;

        SetCamera();
        // SetCamera already realigns once a camera is found; this call covers a camera that is
        // already assigned.
        UpdateAlign();
    }

    public void UpdateAlign(float xal, float yal)
    {
        xalign = xal;
        yalign = yal;
        UpdateAlign();
    }

    public void UpdateAlign()
    {

        if (plCamera == null)
        {
            SetCamera();
        }

        // Still no camera, for example in a scene without one, so the position is left unchanged.
        if (plCamera == null)
        {
            return;
        }

        float x = 0;
        float y = 0;

        if (!usePercentPosition)
        {
            // World-unit mode: the offset is added to the chosen edge. With orthographicSize 5, UP
            // and yalign -1 give y = 4.
            switch (heightAlign)
            {
            case OnHeight.NONE:
                y = gameObject.transform.position.y;
                break;
            case OnHeight.UP:
                y = plCamera.orthographicSize + yalign;
                break;
            case OnHeight.CENTER:
                y = yalign;
                break;
            case OnHeight.DOWN:
                y = -plCamera.orthographicSize + yalign;
                break;
            }

            switch (widthAlign)
            {
            case OnWidth.NONE:
                x = gameObject.transform.position.x;
                break;
            case OnWidth.LEFT:
                // Half-width is the half-height times width/height; at 1920x1080 and size 5 it is
                // about 8.89, so LEFT with xalign 1 gives about -7.89.
                x = -Screen.width * plCamera.orthographicSize / Screen.height + xalign;
                break;
            case OnWidth.CENTER:
                x = xalign;
                break;
            case OnWidth.RIGHT:
                x = Screen.width * plCamera.orthographicSize / Screen.height + xalign;
                break;
            }

            if (notOutScreen)
            {
                if (y > plCamera.orthographicSize)
                    y = plCamera.orthographicSize;
                if (y < -plCamera.orthographicSize)
                    y = -plCamera.orthographicSize;
                if (x > Screen.width * plCamera.orthographicSize / Screen.height)
                    x = Screen.width * plCamera.orthographicSize / Screen.height;
                if (x < -Screen.width * plCamera.orthographicSize / Screen.height)
                    x = -Screen.width * plCamera.orthographicSize / Screen.height;
            }
        }
        else
        {
            // Percent mode: with size 5, UP and yalign -0.1 give 5 * 0.9 = 4.5; CENTER and yalign
            // 0.5 give 2.5.
            switch (heightAlign)
            {
            case OnHeight.NONE:
                y = gameObject.transform.position.y;
                break;
            case OnHeight.UP:
                y = plCamera.orthographicSize * (yalign + 1);
                break;
            case OnHeight.CENTER:
                y = plCamera.orthographicSize * yalign;
                break;
            case OnHeight.DOWN:
                y = plCamera.orthographicSize * (yalign - 1);
                break;
            }

            switch (widthAlign)
            {
            case OnWidth.NONE:
                x = gameObject.transform.position.x;
                break;
            case OnWidth.LEFT:
                // Uses the camera's aspect instead of Screen dimensions for the half-width.
                x = plCamera.orthographicSize * plCamera.aspect * (xalign - 1);
                break;
            case OnWidth.CENTER:
                x = plCamera.orthographicSize * plCamera.aspect * (xalign);
                break;
            case OnWidth.RIGHT:
                x = plCamera.orthographicSize * plCamera.aspect * (xalign + 1);
                break;
            }

            if (notOutScreen)
            {
                if (yalign > plCamera.orthographicSize)
                    yalign = plCamera.orthographicSize;
                if (yalign < -plCamera.orthographicSize)
                    yalign = -plCamera.orthographicSize;
                if (xalign > plCamera.orthographicSize * plCamera.aspect)
                    xalign = plCamera.orthographicSize * plCamera.aspect;
                if (xalign < -plCamera.orthographicSize * plCamera.aspect)
                    xalign = -plCamera.orthographicSize * plCamera.aspect;
            }
        }

        // Keeps the object's own z unless useZCameraOffset replaces it below.
        Vector3 position = new Vector3(x, y, gameObject.transform.position.z);

        // The positions above are relative to the view centre; this adds the camera's x and y on
        // aligned axes. Axes set to NONE add 0, because they already hold the object's own
        // coordinate.
        if (useCameraCenter && plCamera != null)
        {
            switch (heightAlign)
            {
            case OnHeight.NONE:
                y = 0;
                break;
            case OnHeight.UP:
            case OnHeight.CENTER:
            case OnHeight.DOWN:
                y = plCamera.gameObject.transform.position.y;
                break;
            }

            switch (widthAlign)
            {
            case OnWidth.NONE:
                x = 0;
                break;
            case OnWidth.LEFT:
            case OnWidth.CENTER:
            case OnWidth.RIGHT:
                x = plCamera.gameObject.transform.position.x;
                break;
            }

            position += new Vector3(x, y, 0);
        }

        if (useZCameraOffset && plCamera != null)
            position.z = plCamera.gameObject.transform.position.z + zcameraOffset;

        gameObject.transform.position = position;

        // Snapping works on localPosition after the world position has been set.
        if (correctPosition)
        {
            if (!correctPositionsInChildren)
                CorrectPosition(gameObject.transform.localPosition);
            else
                CorrectPositionRecursively(gameObject.transform.localPosition);
        }
    }

    public void SetCamera()
    {
        if (plCamera == null)
        {
            // Looks up the camera through UIManager.FindCamera, passing Camera.mainCamera as the
            // second argument.
            plCamera = UIManager.FindCamera(gameObject, Camera.mainCamera);
        }

        if (plCamera == null)
        {
            return;
        }

        //Correct size of camera
        IgCameraOptions options = plCamera.gameObject.GetComponent<IgCameraOptions>();
        if (options != null)
        {
            // Lets the camera's options component update the camera before positions are computed
            // from its size.
            options.UpdateState();
        }

        UpdateAlign();
    }

    public void SetCamera(Camera c)
    {
        plCamera = c;
        SetCamera();
    }

    #region IUseCamera

    public Camera RenderCamera
    {
        get { return plCamera; }
        set { SetCamera (value); }
    }
    #endregion

    public void CorrectPosition()
    {
        CorrectPosition(gameObject.transform.localPosition);
    }

    public void CorrectPosition(Vector3 pos)
    {
        CorrectPosition(pos, gameObject);
    }

    /// <summary>
    /// Rounds to whole units and then snaps toward zero to a multiple of correctSize, because
    /// integer division truncates. With correctSize 4, 10.6 rounds to 11 and snaps to 8; -7 snaps
    /// to -4. z is kept as given.
    /// </summary>
    public void CorrectPosition(Vector3 pos, GameObject go)
    {
        int x, y;

        x = Mathf.RoundToInt(pos.x);
        y = Mathf.RoundToInt(pos.y);

        x = x / correctSize * correctSize;
        y = y / correctSize * correctSize;

        go.transform.localPosition = new Vector3(x, y, pos.z);
    }

    public void CorrectPositionRecursively()
    {
        CorrectPositionRecursively(gameObject.transform.localPosition);
    }

    public void CorrectPositionRecursively(Vector3 pos)
    {
        CorrectPositionRecursively(pos, gameObject);
    }

    /// <summary>
    /// Snaps this object, then each child depth-first, each from its own localPosition.
    /// </summary>
    public void CorrectPositionRecursively(Vector3 pos, GameObject go)
    {
        int children = go.transform.GetChildCount();
        CorrectPosition(pos, go);

        for (int i = 0; i < children; i++)
        {
            CorrectPositionRecursively(go.transform.GetChild(i).localPosition, go.transform.GetChild(i).gameObject);
        }
    }


}
