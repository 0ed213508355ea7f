/*
 * Builds a world-space mesh for a unit: a health bar, an optional action-point bar, armor pips and
 * an optional sign quad. Each LateUpdate moves the object to the unit's state anchor and compares
 * cached health, AP and armor values with the unit's current ones. The mesh is rebuilt only when
 * one of them has changed. UpdateMesh collects geometry in arrays passed by ref through
 * IgArcBar.CreateMesh, AddArmors and AddSign, then writes the result into the MeshFilter's shared
 * mesh. InitMesh must have run first, and both Start and LateUpdate ensure it has.
 */
using UnityEngine;

public class IgUnitStateUI : MonoBehaviour
{
    public Rect barUV = new Rect(0, 0, 1, 1);
    public Rect backUV = new Rect(0, 0, 1, 1);
    public Rect armorUV = new Rect(0, 0, 1, 1);

    public float angle0;
    public float angle1;
    public Vector2 hpSize;
    public Vector2 apSize;

    public Vector2 armorSize;
    public float armorOffset;
    public float armorBgn;
    public float armorStep;

    public Rect signUV = new Rect(0.5f, 0, 0.5f, 0.5f);
    public Vector2 signPos = new Vector2(-0.04f, -0.25f);
    public Vector2 signSize = new Vector2(0.73f, 0.73f);
    public bool addsign;

    public float up = 0.02f;

    /// <summary>
    /// Cached values start at -1, so the first comparison with a non-negative ratio exceeds the
    /// 0.01 threshold and forces a build.
    /// </summary>
    private float hpValue = -1;
    private float apValue = -1;
    private int armorValue = -1;

    public IgUnit unit { get; private set; }
    private UnityEngine.Mesh mesh;
    private MeshFilter meshFilter;
    private MeshRenderer meshRenderer;

    // Use this for initialization
    void Start()
    {
        if (mesh == null)
        {
            InitMesh();
        }
    }

    /// <summary>
    /// Showing is refused unless a unit is set and visualAlive, so a dead unit's bars stay hidden.
    /// </summary>
    public void Show(bool show)
    {
        if (show)
        {
            if (unit && unit.visualAlive)
            {
                Util.SetActiveRecursivelySafe(gameObject,true);
            }
        }
        else
        {
            Util.SetActiveRecursivelySafe(gameObject, false);
        }
    }

    public virtual void SetUnit(IgUnit _unit)
    {
        unit = _unit;
    }

    // Update is called once per frame
    void LateUpdate()
    {
        if (unit && unit.visualAlive)
        {
            if (mesh == null)
            {
                InitMesh();
            }

            // Position follows the anchor every frame, even when the mesh is not rebuilt.
            transform.position = unit.GetAnchorPosition(IgUnitResources.Anchor.State);

            bool required = false;
            // Ratio changes of 0.01 or less are ignored to avoid rebuilding for tiny drifts; for
            // example, 0.500 to 0.505 keeps the old mesh.
            float deltaHp = Mathf.Abs(hpValue - unit.visualHealthRatio);
            if (deltaHp > 0.01f)
            {
                hpValue = unit.visualHealthRatio;
                required = true;
            }
            // Zero maxAp yields 0 instead of dividing by zero; 3 of 4 action points gives 0.75.
            float newAp = unit.maxAp == 0 ? 0 : (float)unit.visualActionPoints / (float)unit.maxAp;
            float deltaAp = Mathf.Abs(apValue - newAp);
            if (deltaAp > 0.01f)
            {
                apValue = newAp;
                required = true;
            }
            if (armorValue != unit.actualArmor)
            {
                armorValue = unit.actualArmor;
                required = true;
            }

            if (required)
            {
                UpdateMesh();
            }
        }
        else
        {
            // A missing or not visualAlive unit hides the whole object.
            Show(false);
        }
    }

    public void UpdateRequired()
    {
    }

    void UpdateMesh()
    {
        Vector3[] verts = null;
        Vector2[] uvs = null;
        int[] faces = null;
        Color[] colors = null;

        // The angle derived from the ratio and angle0/angle1 is clamped to 0–180 degrees.
        var hpAngle = Mathf.Clamp(IgMath.LinearClamp(hpValue, 0, 1, angle0, angle1), 0, 180);
        // All arrays start null and are filled by CreateMesh through ref, so the health bar's
        // vertices come first.
        IgArcBar.CreateMesh(hpAngle, hpSize * 0.5f, IgSingletonMonoBehaviour<IgCombatUI>.i.HealthColor(hpValue), barUV, backUV, ref verts, ref uvs, ref faces, ref colors);
        
        // Units whose raw parameters set hide_ap get no AP bar.
        if (!unit.parms.raw.hide_ap)
        {
            var apAngle = Mathf.Clamp(IgMath.LinearClamp(apValue, 0, 1, angle0, angle1), 0, 180);
            IgArcBar.CreateMesh(apAngle, apSize * 0.5f, IgSingletonMonoBehaviour<IgCombatUI>.i.APColor, barUV, backUV, ref verts, ref uvs, ref faces, ref colors);
        }

        if (armorValue > 0)
        {
            AddArmors(armorValue, ref verts, ref uvs, ref faces, ref colors);
        }

        if (addsign)
        {
            AddSign(ref verts, ref uvs, ref faces, ref colors);
        }

        // Every vertex, pips and sign included, is shifted along z by up.
        if (up != 0)
        {
            for (int i = 0; i < verts.Length; ++i)
            {
                verts[i].z += up;
            }
        }

        // Clear runs first so the new triangles are never checked against the previous vertex
        // count while the arrays are swapped in.
        mesh.Clear();
        mesh.vertices = verts;
        mesh.uv = uvs;
        mesh.triangles = faces;
        mesh.colors = colors;
    }

    /// <summary>
    /// Appends n quads of half-size armorSize, moved down by armorOffset and then rotated about z
    /// by armorBgn + armorStep * i. With armorBgn 10 and armorStep 15, pip 2 is rotated 40 degrees
    /// clockwise, so the pips spread along a circle of radius armorOffset.
    /// </summary>
    void AddArmors(int n, ref Vector3[] verts, ref Vector2[] uvs, ref int[] faces, ref Color[] colors)
    {
        Vector3[] temp = new Vector3[]{
            new Vector3(-armorSize.x, -armorSize.y - armorOffset, 0),
            new Vector3(-armorSize.x, armorSize.y - armorOffset, 0),
            new Vector3(armorSize.x, armorSize.y - armorOffset, 0),
            new Vector3(armorSize.x, -armorSize.y - armorOffset, 0),
        };
        Vector2[] tempUVs = new Vector2[]{
            new Vector2(armorUV.xMin, armorUV.yMin),
            new Vector2(armorUV.xMin, armorUV.yMax),
            new Vector2(armorUV.xMax, armorUV.yMax),
            new Vector2(armorUV.xMax, armorUV.yMin),
        };

        int[] tempFaces = new int[] { 0, 1, 2, 0, 2, 3 };

        // All four arrays grow once to fit every pip; baseV and baseF are then write cursors past
        // the existing data.
        int baseV = verts == null ? 0 : verts.Length;
        IgUtils.ArrayGrow(ref verts, baseV + temp.Length * n);
        IgUtils.ArrayGrow(ref uvs, baseV + temp.Length * n);
        IgUtils.ArrayGrow(ref colors, baseV + temp.Length * n);
        int baseF = faces == null ? 0 : faces.Length;
        IgUtils.ArrayGrow(ref faces, baseF + tempFaces.Length * n);

        for (int i = 0; i < n; ++i)
        {
            for (int j = 0; j < tempFaces.Length; ++j)
            {
                // The indices use baseV before this pip's four vertices are written, and the inner
                // loop then advances baseV by 4, so each pip references only its own vertices.
                faces[baseF++] = tempFaces[j] + baseV;
            }
            float angle = armorBgn + armorStep * i;
            Quaternion rotator = UnityEngine.Quaternion.Euler(0,0,-angle);
            for (int j = 0; j < temp.Length; ++j)
            {
                verts[baseV] = rotator * temp[j];
                uvs[baseV] = tempUVs[j];
                colors[baseV] = Color.white;
                baseV++;
            }
        }
    }

    private void InitMesh()
    {
        meshFilter = this.gameObject.GetComponent<MeshFilter>();
        if (meshFilter == null)
        {
            meshFilter = this.gameObject.AddComponent<MeshFilter>();
        }
        meshRenderer = this.gameObject.GetComponent<MeshRenderer>();
        if (meshRenderer == null)
        {
            meshRenderer = this.gameObject.AddComponent<MeshRenderer>();
        }
        // An existing shared mesh is reused; a new one is created only when none is assigned.
        if (!meshFilter.sharedMesh)
        {
            meshFilter.sharedMesh = new Mesh();
        }
        mesh = meshFilter.sharedMesh;
    }

    /// <summary>
    /// Appends one white quad centred at signPos with full size signSize, textured from signUV.
    /// </summary>
    private void AddSign(ref Vector3[] verts, ref Vector2[] uvs, ref int[] faces, ref Color[] colors)
    {
        Vector3[] temp = new Vector3[]{
            new Vector3(signPos.x - signSize.x / 2, signPos.y - signSize.y / 2, 0),
            new Vector3(signPos.x - signSize.x / 2, signPos.y + signSize.y / 2, 0),
            new Vector3(signPos.x + signSize.x / 2, signPos.y + signSize.y / 2, 0),
            new Vector3(signPos.x + signSize.x / 2, signPos.y - signSize.y / 2, 0),
            };
        Vector2[] tempUVs = new Vector2[]{
            new Vector2(signUV.xMin, signUV.yMin),
            new Vector2(signUV.xMin, signUV.yMax),
            new Vector2(signUV.xMax, signUV.yMax),
            new Vector2(signUV.xMax, signUV.yMin),
        };

        // The vertex count is read before appending, so the new triangle indices point at the four
        // vertices added below.
        int baseIndex = verts == null ? 0 : verts.Length;
        int[] tempFaces = new int[] { baseIndex, baseIndex + 1, baseIndex + 2, baseIndex, baseIndex + 2, baseIndex + 3 };

        Color[] c = new Color[] { Color.white, Color.white, Color.white, Color.white };

        IgUtils.ArrayAppend<Vector3>(ref verts, temp);
        IgUtils.ArrayAppend<Vector2>(ref uvs, tempUVs);
        IgUtils.ArrayAppend<int>(ref faces, tempFaces);
        IgUtils.ArrayAppend<Color>(ref colors, c);
    }
}
