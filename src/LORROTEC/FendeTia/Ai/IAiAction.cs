/*
 * Save-serialized contract for one unit's AI action with Execute, Update and Interrupt calls,
 * readable State and Finished, and a write-only Grouped flag.
 */
using UnityEngine;

using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai
{
    [SaveGameSerializeInterface]
    public interface IAiAction
    {
        AiActionState State { get; }
        bool Grouped { set; }
        bool Finished { get; }

        IUnit Unit { get;}
        void Execute();
        void Update();
        void Interrupt();
        void DrawGizmos();
        
        bool IsAvaliableAction{ get; }  
    }
}
