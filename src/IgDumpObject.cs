/*
 * Builds one-line, semicolon-separated text descriptions of Unity scene objects for logging.
 * DumpGameObject writes the object's name, active flag, layer and world transform values. It then
 * walks the object's components and appends the output of the camera, renderer or mesh dump for
 * each matching one. Each method returns the literal "Null" instead of throwing when given a null
 * argument, and component dumps are concatenated with only their own trailing "; " between them.
 */
using System.Text;

using UnityEngine;

public static class IgDumpObject
{
    public static string DumpGameObject(GameObject obj)
    {
        if (obj == null)
        {
            return "Null";
        }

        StringBuilder s = new StringBuilder();

        s.Append("GameObject '");
        s.Append(obj.name);
        s.Append("'; ");
        s.Append("active = ");
        s.Append(Util.IsActiveSafe(obj).ToString());
        s.Append("; ");
        s.Append("layer = ");
        s.Append(obj.layer.ToString());
        s.Append("; ");
        s.Append("position  = ");
        s.Append(obj.transform.position.ToString());
        s.Append("; ");
        s.Append("angles  = ");
        s.Append(obj.transform.eulerAngles.ToString());
        s.Append("; ");
        s.Append("scale  = ");
        s.Append(obj.transform.localScale);
        s.Append("; ");

        // Passing typeof(Component) returns every component on the object; the chain below tests
        // Camera, Renderer and MeshFilter in that order and skips any other kind, such as the
        // Transform.
        Component[] components = obj.GetComponents(typeof(Component));
        foreach (Component c in components)
        {
            if (c is Camera)
            {
                s.Append(DumpCamera(c as Camera));
            }
            else if (c is Renderer)
            {
                s.Append(DumpRenderer(c as Renderer));
            }
            else if (c is MeshFilter)
            {
                s.Append(DumpMesh(c as MeshFilter));
            }
        }

        return s.ToString();
    }

    public static string DumpCamera(Camera cam)
    {
        if (cam == null)
        {
            return "Null";
        }

        StringBuilder s = new StringBuilder();

        s.Append("Camera ");
        s.Append("enabled = ");
        s.Append(cam.enabled.ToString());
        s.Append("; ");
        s.Append("cullingMask = ");
        s.Append(cam.cullingMask.ToString());
        s.Append("; ");
        s.Append("orthographicSize = ");
        s.Append(cam.orthographicSize.ToString());
        s.Append("; ");

        return s.ToString();
    }

    public static string DumpRenderer(Renderer ren)
    {
        if (ren == null)
        {
            return "Null";
        }

        StringBuilder s = new StringBuilder();

        s.Append("Renderer ");
        s.Append("enabled = ");
        s.Append(ren.enabled.ToString());
        s.Append("; ");

        // sharedMaterial is read rather than material so dumping does not create a per-renderer
        // material copy; the color entry is left out when no material is assigned.
        Material mtrl = ren.sharedMaterial;
        if (mtrl != null)
        {
            s.Append("material color  = ");
            s.Append(mtrl.color.ToString());
            s.Append("; ");
        }

        return s.ToString();
    }

    public static string DumpMesh(MeshFilter meshFilter)
    {
        if (meshFilter == null)
        {
            return "Null";
        }

        // A filter with no assigned mesh yields the same "Null" text as a missing filter.
        if (meshFilter.sharedMesh == null)
        {
            return "Null";
        }

        Mesh mesh = meshFilter.sharedMesh;

        StringBuilder s = new StringBuilder();

        s.Append("Mesh  ");

        Vector3[] vertices = mesh.vertices;
        Color[] colors = mesh.colors;
        Vector2[] uvs = mesh.uv;

        // Each vertex is written as "vN: position", followed by its color and UV only when those
        // arrays have an entry at index N; for example, a 4-vertex mesh with UVs but no colors
        // prints four position and UV groups.
        for (int i = 0; i < vertices.Length; ++i)
        {
            s.Append("v");
            s.Append(i);
            s.Append(": ");
            s.Append(vertices[i]);
            s.Append(" ");

            if ((colors != null) && (i < colors.Length))
            {
                s.Append(colors[i]);
                s.Append(" ");
            }
            if ((uvs != null) && (i < uvs.Length))
            {
                s.Append(uvs[i]);
                s.Append(" ");
            }
        }

        return s.ToString();
    }

}
