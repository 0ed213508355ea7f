/*
 * Contract for listing AttackInfo entries by target side, clearing them, and drawing gizmos.
 */
using System.Collections.Generic;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai
{
    public interface IAttackRegistry
    {
        IEnumerable<AttackInfo> GetAttacksByTargetSide(IgUnit.Side targetSide);
        void Clear();
        void DrawGizmos();
    }
}
