/*
 * Sets up a mines mission: spawns the bucket unit and replaces scene objects named after skill
 * drop objects with combat drop objects. On start, it calls SetupHealth(1) on every unit and
 * starts combat.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using TF = IgDatabase;

public class Mines : IgMissionScript
{
    // Designer
    public IgSpawn bucketSpawn;
    
    IgUnit bucket;
    Dictionary<string, IgSkill> objSkills = new Dictionary<string, IgSkill>();

    public override IEnumerator OnMissionInit()
    {
        bucket = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(bucketSpawn);

        // Maps each lowercased drop object id to a skill built for bucket and updated with its
        // upgrades; a repeated id makes Dictionary.Add throw.
        foreach (var sk in IgSingletonClassic<IgDatabase>.i.Skills())
            if (null != sk.drop_object)
            {
                string id = sk.drop_object.id.ToLower();
                var upgrade = IgSkill.CreateSkill(sk, IgSkill.Type.Other, null, bucket);
                IgUnitParams.UpdateSkill(upgrade, bucket.GetUpgrades(), bucket.parms.specialUpgrades);
                objSkills.Add(id, upgrade);
            }

        // Every Transform whose lowercased name matches a key becomes a drop object at its grid
        // cell, and its GameObject is destroyed.
        foreach (Transform it in UnityEngine.Object.FindObjectsOfType(typeof(Transform)))
        {
            var coord = IgSingletonMonoBehaviour<IgGrid>.i.RemapToCoord(it.position);
            IgSkill upgrade;
            if (objSkills.TryGetValue(it.name.ToLower(), out upgrade))
            {
                IgSingletonMonoBehaviour<IgCombat>.i.AddDropObject(upgrade, coord);
                UnityEngine.Object.DestroyObject(it.gameObject);
            }
        }
        return null;
    }

    public override IEnumerator OnMissionStart()
    {
        foreach (var u in IgUnit.units)
        {
            u.SetupHealth(1);
        }

        StartCombat();
        return null;
    }
}
