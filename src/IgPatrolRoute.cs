/*
 * Holds a patrol route set in the Unity inspector: waypoints, whether the route is closed, squad
 * name and a speed cap. Those fields are marked DoNotSerialize, while only _nextWaypoint carries
 * Serialize and has a setter, so progress along the route is the one value the save-game
 * serialization stores. Awake logs an error when the object lacks a StoreInformation component.
 */
using UnityEngine;
using System.Xml.Serialization;

[SaveGameSerialize] // Если класс будет восстанавливаться через SaveGame сериализацию, необходимо добавить атрибут SaveGameSerializable (действует также для наследников).
public class IgPatrolRoute : MonoBehaviour
{
	[SerializeField][DoNotSerialize] private Vector3[] _points = new Vector3[0];
	[SerializeField][DoNotSerialize] private bool _closed = false;
	[SerializeField][DoNotSerialize] private string _squadName = null;
	[SerializeField][DoNotSerialize] private int _maxSpeed = 3;
	[SerializeField][DoNotSerialize] private bool _unlimitedSpeed = false;
	[SerializeField] [Serialize] private int _nextWaypoint = 0;

    void Awake()
    {
        if(gameObject.GetComponent<StoreInformation>() == null)
        {
            Debug.LogError("IgPatrolRoute \"" + gameObject.name + "\" don't have component StoreInformation");
        }
    }

    public Vector3[] Points
	{
		get { return _points; }
	}

	public bool Closed
	{
		get { return _closed; }
	}

	public string SquadName
	{
		get { return _squadName; }
	}

	public int MaxMovementSpeed
	{
		get { return _maxSpeed; }
	}

	public int RealMaxMovementSpeed
	{
		// With unlimited speed this returns 10000 whatever _maxSpeed holds, while MaxMovementSpeed
		// still returns the stored cap.
		get { return _unlimitedSpeed ? 10000 : _maxSpeed; }
	}

	public bool UnlimitedSpeed
	{
		get { return _unlimitedSpeed; }
	}

	public int NextWaypoint
	{
		get { return _nextWaypoint; }
		set { _nextWaypoint = value; }
	}
}
