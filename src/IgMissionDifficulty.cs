using UnityEngine;

public enum IgMissionDifficulty {
    Default         = -2,	// no level chosen; IgSpawn turns it into the lowest level
    /// <summary>
    /// CASUAL is -1 so the numbered levels keep starting at 0.
    /// </summary>
    CASUAL          = -1,
    EASY            = 0,
    NORMAL          = 1,
    HARD            = 2,
}
