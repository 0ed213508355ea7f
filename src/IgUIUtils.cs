/*
 * Screen-space helpers for sprite UI: projecting world bounds to a screen rectangle, merging the
 * renderer bounds of several components, and recursively assigning a render camera to sprites,
 * texts and screen placements and starting them.
 */
using UnityEngine;

public static class IgUIUtils
{
  public static Rect WorldBoundsToScreen(Bounds b, Camera cam)
  {
    // Only the min and max corners are projected.
    b.min = cam.WorldToScreenPoint(b.min);
    b.max = cam.WorldToScreenPoint(b.max);

    return Rect.MinMaxRect(b.min.x, b.min.y, b.max.x, b.max.y);
  }

  /// <summary>
  /// Components without a renderer are skipped. If none have one, the result is a zero rectangle.
  /// </summary>
  public static Rect ScreenBounds(Component[] components, Camera cam)
  {
    Bounds? bound = null;
    foreach (var c in components)
    {
      if (c.renderer != null)
      {
        if (!bound.HasValue) bound = c.gameObject.renderer.bounds;
        else
        {
          Bounds merged = bound.Value;
          merged.Encapsulate(c.gameObject.renderer.bounds);
          bound = merged;
        }
      }
    }

    return (bound.HasValue) ? WorldBoundsToScreen(bound.Value, cam) : new Rect(0, 0, 0, 0);
  }

  /// <summary>
  /// Depth-first: each object's own components are started before its children.
  /// </summary>
  public static void StartSprites(GameObject obj, Camera cam)
  {
    foreach (var sr in obj.GetComponents<SpriteRoot>())
    {
      sr.RenderCamera = cam;
      sr.Start();
    }

    foreach (var st in obj.GetComponents<SpriteText>())
    {
      st.RenderCamera = cam;
      st.Start();
    }

    foreach (var ez in obj.GetComponents<EZScreenPlacement>())
    {
      ez.RenderCamera = cam;
      ez.Start();
      ez.PositionOnScreenRecursively();
    }

    for (int i = 0, c = obj.transform.GetChildCount(); i < c; i++)
    {
      StartSprites(obj.transform.GetChild(i).gameObject, cam);
    }
  }
}
