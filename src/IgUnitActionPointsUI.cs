/*
 * Shows a text label tied to a world point. Setup applies the text and color, plays any attached
 * animation, and destroys the object after the clip length, or after 3 seconds when there is no
 * animation. LateUpdate keeps the label over that point in UI space.
 */
using UnityEngine;

[ExecuteInEditMode]
public class IgUnitActionPointsUI : MonoBehaviour
{
    private Vector3 sourcePoint;
    public SpriteText value;
    public float alpha;
    public Vector2 offset;

    public float Setup(Vector3 point, string text, Color color)
    {
        sourcePoint = point;
        value.Text = text;
        value.Color = color;
        
        Util.SetActiveRecursivelySafe(gameObject, true);

        float lifeTime = 3;
        if (gameObject.animation != null)
        {
            gameObject.animation.Play();
            lifeTime = gameObject.animation.clip.length;
        }
        Destroy(gameObject, lifeTime);
        
        return lifeTime;
    }

    private void LateUpdate()
    {
        if (Camera.main == null)
            return;

        // The alpha field overrides the text's alpha on every frame.
        Color valueColor = value.Color;
        valueColor.a = alpha;
        value.Color = valueColor;

        Vector3 cameraRight = Camera.main.camera.transform.right;
        // Despite its name, cameraUp is horizontal, the cross product of the camera's right vector
        // with world up, so offset.y moves the point across the ground in the direction the camera
        // faces.
        Vector3 cameraUp = Vector3.Cross(cameraRight, Vector3.up);

        transform.localPosition = IgSingletonMonoBehaviour<IgCombatUI>.i.WorldToUISpace

        (sourcePoint + cameraRight * offset.x + cameraUp * offset.y);
    }
}
