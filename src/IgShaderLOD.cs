using UnityEngine;

/// <summary>
/// Скрипт устанавливает глобальный LOD для шейдеров.
/// </summary>
public class IgShaderLOD : MonoBehaviour 
{
    /// <summary>
    /// Шейдеры с установленным LOD
    /// </summary>
    public Shader[] shaders;

    /// <summary>
    /// Текущий LOD
    /// </summary>
    private int shadersLOD = 0;

    void Start()
    {
        // Устанавливаем глобальный LOD для шейдеров
        // Неправильный выбор шейдера может значительно замедлять работу приложения, зависть от возможостей устройства
        int maxLOD = 1000;
        SetLOD(maxLOD);

    }

    public void SetLOD(int lod)
    {
        // shadersLOD starts at 0, so a first call of SetLOD(0) changes nothing.
        if (lod == shadersLOD)
            return;

        shadersLOD = lod;
        // The global limit is always 1000. Only the listed shaders receive the requested lod.
        Shader.globalMaximumLOD = 1000;

        if (shaders != null)
            foreach(var s in shaders)
                s.maximumLOD = shadersLOD;
    }
}
