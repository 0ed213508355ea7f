/// <summary>
/// Класс автоматически доступный для всех операций по запросу. Используется для упрощения и объединения однотипного кода управления.
/// </summary>
public class IgSingletonClassic<T> : ISingletonClassic where T : new() 
{
	private static T _instance = default(T);

	public static T i 
	{ 
		get { Instantiate(); return _instance; } 
	}

	public static T instance
	{
		get { return i; }
	}

	public static bool isInstantiated 
	{ 
		// Does not create anything. It is true only when T derives from this class.
		get { return _instance as IgSingletonClassic<T> != null; } 
	}
	
	public static void Instantiate() 
	{
		// A class T is built once with its parameterless constructor on first access.
		if (_instance == null)
			_instance = default(T) != null ? default(T) : System.Activator.CreateInstance<T>();
	}
}
