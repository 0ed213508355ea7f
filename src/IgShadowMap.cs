/*
 * Sums shadow strength from zones of grid cells and lets probes sample it at world positions. Only
 * the zone list is serialized. AddZone and RemoveZone rebuild the per-cell totals and mark every
 * registered probe stale, and changing shadowFactor also marks them stale. A Probe registers
 * itself when built, caches its last sample and position, and resamples by bilinear interpolation
 * over the four nearest cell centres when it moves or is marked stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


[SaveGameSerialize]
public class IgShadowMap
{
    [SaveGameSerialize]
    public class ShadowZone
    {
        [Serialize]
        public int[]    cells;

        [Serialize]
        public float    shadow;
    }

    /// <summary>
    /// Cell id to summed zone shadow; it is not serialized and is filled only by UpdateGrid.
    /// </summary>
    [DoNotSerialize]
    readonly Dictionary<int, float> shadowGrid = new Dictionary<int, float>();

    [DoNotSerialize]
    readonly HashSet<Probe> probes = new HashSet<Probe>();

    [Serialize]
    List<ShadowZone> shadowZones = new List<ShadowZone>();

    [DoNotSerialize]
    float shadowFactorValue = 1;

    [DoNotSerialize]
    public float shadowFactor
    {
        get
        {
            return shadowFactorValue;
        }

        set
        {
            // Clamped to 0..1; an unchanged value skips invalidating probes.
            float v = Mathf.Clamp(value, 0f, 1f);
            if (v == shadowFactorValue)
                return;

            shadowFactorValue = v;

            UpdateProbes();
        }
    }

    /// <summary>
    /// Rejects empty cell lists and non-positive shadow with null. The returned zone is the handle
    /// RemoveZone expects.
    /// </summary>
    public object AddZone(IgCoord[] cells, float shadow)
    {
        if (cells == null || cells.Length == 0 || shadow <= 0)
            return null;

        ShadowZone z = new ShadowZone()
                {
                cells = cells.Select(i => i.id).ToArray(),
                shadow = shadow
                };

        shadowZones.Add(z);

        UpdateGrid();

        return z;
    }

    public void RemoveZone(object zone)
    {
        ShadowZone z = zone as ShadowZone;
        if (z == null)
            return;

        shadowZones.Remove(z);
        
        UpdateGrid();
    }

    /// <summary>
    /// Overlapping zones add up, for example 0.6 + 0.7 stores 1.3, which GetShadowFactor(int) caps
    /// at 1.
    /// </summary>
    public void UpdateGrid()
    {
        shadowGrid.Clear();

        foreach (var z in shadowZones)
        {
            foreach (var c in z.cells)
            {
                float shadow;
                if (!shadowGrid.TryGetValue(c, out shadow))
                {
                    shadowGrid[c] = z.shadow;
                }
                else
                {
                    shadowGrid[c] = shadow + z.shadow;
                }
            }
        }

        UpdateProbes();
    }

    void UpdateProbes()
    {
        foreach (var p in probes)
        {
            p.Changed();
        }
    }

    /// <summary>
    /// Cells outside every zone give 0.
    /// </summary>
    float GetShadowFactor(int id)
    {
        float v;
        if (!shadowGrid.TryGetValue(id, out v))
            return 0f;

        return Mathf.Min(v, 1f);
    }

    float GetShadowFactor(Vector3 position)
    {
        if (!IgGrid.isInstantiated)
            return 0f;

        IgGrid grid = IgGrid.i;

        // two-axis linear interpolation

        float sz = position.z / grid.cellSize;
        float sx = position.x / grid.cellSize;

        int z = Mathf.FloorToInt(sz);
        int x = Mathf.FloorToInt(sx);

        // Offsets are now measured from the cell centre at index + 0.5; a negative offset steps
        // back one cell. With cellSize 1 and x = 2.2, sx becomes -0.3, so x becomes 1 and sx 0.7,
        // giving 70% of cell 2 and 30% of cell 1.
        sz -= z + 0.5f;
        sx -= x + 0.5f;

        if (Mathf.Abs(sz) < 0.01f && Mathf.Abs(sx) < 0.01f)
            return GetShadowFactor(IgCoord.Pack(z, x)) * shadowFactor;

        if (sz < 0f)
        {
            z--;
            sz = 1f + sz;
        }

        if (sx < 0f)
        {
            x--;
            sx = 1f + sx;
        }

        float bl = GetShadowFactor(IgCoord.Pack(z, x));
        float br = GetShadowFactor(IgCoord.Pack(z + 1, x));
        float tl = GetShadowFactor(IgCoord.Pack(z, x + 1));
        float tr = GetShadowFactor(IgCoord.Pack(z + 1, x + 1));

        float sf1 = Mathf.Lerp(bl, br, sz);
        float sf2 = Mathf.Lerp(tl, tr, sz);

        return Mathf.Lerp(sf1, sf2, sx) * shadowFactor;
    }

    /// <summary>
    /// Caches one sample so callers can poll cheaply and react only to changes.
    /// </summary>
    public class Probe
    {
        float lastProbe = -1f;
        Vector3 lastPosition;
        IgShadowMap map;

        public Probe(IgShadowMap map)
        {
            this.map = map;
            lastPosition = Vector3.zero;

            map.probes.Add(this);
        }

        /// <summary>
        /// Detaches from the map; later get calls return 0.
        /// </summary>
        public void Free()
        {
            if (map == null)
                return;

            if (map.probes.Contains(this))
                map.probes.Remove(this);

            map = null;
        }

        public void Changed()
        {
            lastProbe = -1f;
        }

        /// <summary>
        /// A freed probe returns 0 and reports a change only on the first call after being freed.
        /// Otherwise it resamples when the position moved or Changed set lastProbe to -1; since any
        /// real sample is at least 0, the call after Changed always reports changed.
        /// </summary>
        public float get(Vector3 position, out bool changed)
        {
            if (map == null)
            {
                changed = lastProbe != 0f;
                lastProbe = 0f;
                return lastProbe;
            }

            if (position != lastPosition || lastProbe < 0f)
            {
                lastPosition = position;
                float probe = map.GetShadowFactor(position);
                changed = lastProbe != probe;
                lastProbe = probe;
                return probe;
            }

            changed = false;

            return lastProbe;
        }
    }
}
