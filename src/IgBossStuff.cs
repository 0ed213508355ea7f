/*
 * Scripted boss skill helpers: the Desperado routines pick target cells from the unit's named
 * custom skill zones and fire a skill through IgCombat, and the Aden routine turns the unit toward
 * a wall, plays a special idle animation and then uses secondaryB on itself.
 */
using System;
using System.Collections;
using UnityEngine;
using System.Linq;

public static class IgBossStuff
{
    /// <summary>
    /// Side for the next DesperadoPrimaryTest call; it flips after every call, starting with the
    /// right zone.
    /// </summary>
    static bool DesperadoPrimarySide = false;

    /// <summary>
    /// Copies the left or right zone into the "primary" slot, then aims the primary skill at that
    /// zone's first cell; logs an error and returns false if the zone is missing.
    /// </summary>
    public static bool DesperadoPrimary(IgUnit desperado, bool leftSide)
    {
        var zonename = leftSide ? "primary_left" : "primary_right";
        var zone = desperado.GetSkillCustomZone(zonename);
        if (!zone)
        {
            Debug.LogError("Desperado haven't '" + zonename + "' zone!!");
            return false;
        }
        desperado.SetSkillCustomZone("primary", zone);
        IgSingletonMonoBehaviour<IgCombat>.i.UseSkill(desperado.parms.primary, zone.cells[0]);
        return true;
    }

    public static void DesperadoPrimaryTest(IgUnit desperado)
    {
        DesperadoPrimary(desperado, DesperadoPrimarySide);
        DesperadoPrimarySide = !DesperadoPrimarySide;
    }

    public static bool DesperadoSecondaryATest(IgUnit desperado)
    {
        var zonename = "primary_left";
        var zone = desperado.GetSkillCustomZone(zonename);
        if (!zone)
        {
            Debug.LogError("Desperado haven't '" + zonename + "' zone!!");
            return false;
        }
        var c = IgMath.RandomItem(zone.cells);
        IgSingletonMonoBehaviour<IgCombat>.i.UseSkill(desperado.parms.secondaryA, zone.cells[c]);
        return true;
    }

    public static bool DesperadoSecondaryB(IgUnit desperado)
    {
        var zone = desperado.GetSkillCustomZone(desperado.parms.secondaryB);
        if (!zone)
        {
            Debug.LogError("Desperado haven't 'secondaryb' zone!!");
            return false;
        }
        // Keeps the zone cells that exist in the grid and hold no drop object.
        var freeCells = zone.cells.Where(c => IgSingletonMonoBehaviour<IgGrid>.i.FindCellIndexById(c.id) != -1 && IgSingletonMonoBehaviour<IgCombat>.i.FindDropObjectAt(c) == null).ToArray();
        var cells = new[] { IgCoord.invalid, IgCoord.invalid, IgCoord.invalid };
        var index = 0;
        // Draws up to three distinct random cells, removing each pick; unused slots stay
        // IgCoord.invalid, e.g. two free cells give [a, b, invalid].
        while (freeCells.Length > 0 && index < cells.Length)
        {
            var k = IgMath.RandomItem(freeCells);
            cells[index++] = freeCells[k];
            IgUtils.ArrayRemoveAt(ref freeCells, k);
        }
        if (index > 0)
        {
            IgSingletonMonoBehaviour<IgCombat>.i.UseSkill(desperado.parms.secondaryB, cells);
            return true;
        }
        return false;
    }

    public static void AdenAngerHealth(IgUnit aden)
    {
        RadicalRoutine.Create(AdenAngerHealthImpl(aden)).Run();
    }

    /// <summary>
    /// If FindBestWall finds a direction, the unit faces a point five units along it, waits until
    /// it is no longer busy and plays one of two special idles at random; otherwise it plays the
    /// transitional animation. It then waits the duration PlaySpecialIdle returns and uses
    /// secondaryB on itself.
    /// </summary>
    static IEnumerator AdenAngerHealthImpl(IgUnit aden)
    {
        var point = aden.position;
        float bestDirection;
        var foundDirection = LORROTEC.FendeTia.Ai.Units.SamBossAssaultAi.FindBestWall(point, aden.angle, out bestDirection, true);
        var aname = String.Empty;
        if (foundDirection)
        {
            aden.FaceTarget(point + IgMath.YawToDirection(bestDirection) * 5);
            while (aden.IsBusy())
            {
                yield return null;
            }
            aname = UnityEngine.Random.Range(0, 2) == 0 ? "special_idle_1" : "special_idle_2";
        }
        else
        {
            aname = "transitional";
        }
        var w = aden.animator.PlaySpecialIdle(aname);
        yield return new WaitForSeconds(w);
        IgSingletonMonoBehaviour<IgCombat>.instance.UseSkill(aden.parms.secondaryB, aden, false);
    }
}
