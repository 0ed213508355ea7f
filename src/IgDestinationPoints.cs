using UnityEngine;

[SaveGameSerialize]
public class IgDestinationPoints : IgCellTrigger
{
	[DoNotSerialize]
	[SerializeField]
	private bool _unlimitedSpeed = false;
	[DoNotSerialize]
	public Mode mode = Mode.Points;
	[DoNotSerialize]
	[SerializeField]
	private int _maxSpeed = 3;

	[DoNotSerialize]
	public int[] Cells 
	{ 
		get
		{ 
			// With no zone assigned, callers get a new empty array instead of null, so they can
			// iterate without a null check.
			if (zone == null)
			{
				return new int[0];
			}
			            
			return zone.CellIds; 
		} 
	}

	public int MaxMovementSpeed
	{
		get { return _maxSpeed; }
	}

	public int RealMaxMovementSpeed
	{
		// Unlimited speed yields 10000 in place of _maxSpeed, whereas MaxMovementSpeed still
		// reports the configured value (default 3).
		get { return _unlimitedSpeed ? 10000 : _maxSpeed; }
	}

	public bool UnlimitedSpeed { get { return _unlimitedSpeed; } }
	
	public bool UnitAtPoint(IgUnit unit)
	{
		return CheckUnit(unit);
	}

	public enum Mode
	{
		Points, SamBoss
	}
}
