/*
 * Lists the positions of drop objects whose skill id is "i_beacon". The query is lazy, so each
 * enumeration reads IgCombat's current drop objects.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using LORROTEC.FendeTia.AI;

namespace LORROTEC.FendeTia.Ai
{
    public class DropObjectRegistry : IDropObjectRegistry
    {
        public DropObjectRegistry()
        {
        }

        public IEnumerable<Vector3> GetBeacons()
        {
            return IgCombat.instance.GetDropObjects().Where(dobj => dobj.skill.id == "i_beacon").Select (dobj => dobj.position);
        }
    }
}
