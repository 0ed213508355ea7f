using UnityEngine;

public enum BrideRiaState {
    /// <summary>
    /// Order follows the battle lifecycle: setup, fight, then the three end states.
    /// </summary>
    AWAKE,          // не инициализировано
    INIT,           // подготовка к бою
    COMBAT,         // бой
    VICTORY,        // успешное завершение
    DEFEAT,         // поражение
    SURRENDER,      // сдался
}
