/*
 * IgTask bound to one game unit, fixed when it is constructed.
 */
using UnityEngine;
using LORROTEC.FendeTia.AI;

public class IgAiTask : IgTask
{
    public readonly IgUnit unit;

    public IgAiTask(IgUnit u)
    {
        unit = u;
    }
}
