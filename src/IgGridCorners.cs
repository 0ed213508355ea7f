/*
 * Holds 2D points that act as round posts of a given radius. It reports whether a straight move
 * from one point to another passes within that radius of any post.
 */
using UnityEngine;

/// <summary>
/// Препятствия по вертикали во всей зоне
/// </summary>
[SaveGameSerialize]
public class IgGridCorners : MonoBehaviour {

    [DoNotSerialize] public Vector2[] corners;
    [DoNotSerialize] public Color color = Color.red;
    [DoNotSerialize] public float radius = 0.4f;
    [DoNotSerialize] public float height = 0.7f;

    public int AddCorner(Vector2 corner) {
        IgUtils.ArrayAppendUnique(ref corners, corner);

        // ArrayAppendUnique adds the corner only when it is new. The returned index is that of the
        // first stored corner at approximately zero distance from it.
        return System.Array.FindIndex(corners, (obj) => Mathf.Approximately((obj - corner).sqrMagnitude, 0.0f));
    }

    public void RemoveCorner(int ind)
    {
        IgUtils.ArrayRemoveAt(ref corners, ind);
    }

    /// <summary>
    /// Проверить отрезок персонажа на пересечение со столбиками
    /// </summary>
    /// <returns>Pезультат проверки</returns>
    public bool CheckDirection(Vector2 beg, Vector2 end) {
        if (corners == null || corners.Length == 0) return false;

        Vector2 dir = end - beg;
        float length = dir.magnitude;
        dir.Normalize();

        for (int i = 0; i < corners.Length; i++) {
            // Counts a post only if its projection falls between beg and end and it lies within
            // radius of the segment. Posts beyond either end are not counted.
            float proj = Vector2.Dot(corners[i] - beg, dir);
            if (proj >= 0 && proj <= length && Vector2.SqrMagnitude(corners[i] - beg - proj * dir) <= radius * radius) {
                return true;
            }
        }

        return false;
    }
}
