using UnityEngine;

/// <summary>
/// Базовый класс синглтонов, размещаемых на сцене
/// </summary>
public abstract class IgSingletonBase : MonoBehaviour
{
}
