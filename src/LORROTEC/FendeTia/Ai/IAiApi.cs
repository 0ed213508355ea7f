/*
 * Declares AI calls keyed by IgUnit: registering units, AI team and squad membership, and giving a
 * named squad a patrol route. It also maps an IgUnit to its IUnit or IUnitAi and queries units by
 * side or by who sees a target.
 */
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Units;

namespace LORROTEC.FendeTia.Ai
{
    public interface IAiApi
    {
        void RegisterUnit( IgUnit unit);

        void AddUnitToAiTeam( IgUnit unit);
        void RemoveUnitFromAiTeam( IgUnit unit);
        bool UnitInAiTeam( IgUnit unit);
        void AddUnitToSquad( IgUnit unit );
        void RemoveUnitFromSquad( IgUnit unit);
        void AssignRouteToSquad( string squad , IgPatrolRoute route );

        IUnit  GetUnitByIgUnit( IgUnit unit);
        IUnitAi GetUnitAIByIgUnit( IgUnit unit);
        IgUnit[] GetEnemiesThatSeeUnit( IgUnit target );

        IUnit[]    getAllUnits();
        IUnit[]    getUnitsBySide(IgUnit.Side side);
    }
}
