using UnityEngine;

public enum IgMissionDifficulty {
    /// <summary>
    /// CASUAL is -1 so the numbered levels keep starting at 0.
    /// </summary>
    CASUAL          = -1,
    EASY            = 0,
    NORMAL          = 1,
    HARD            = 2,
}
