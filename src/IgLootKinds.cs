/*
 * Loot types that act when picked up. Money and chest loot spawn the loot prefab and show the
 * money amount as floating text. Bonus loot either places a drop object or uses its skill at once.
 * Loot descriptions are saved as their id string and looked up again on load.
 */
using UnityEngine;

[SaveGameSerialize()]
public abstract class IgLootCommon : IgLoot
{
	[Serialize()]
	public int money;
	
	//we serialize desc as string. see SerializeLootAsString class
	[Serialization.Specialist(typeof(SerializeLootAsString))]	
	[Serialize()]
	private IgDatabase.Loot desc;

	protected IgLootCommon(IgDatabase.Loot desc, int money)
	{
		this.money = money;
		this.desc = desc;
	}

	protected IgLootCommon() {}

	public void Pickup(Vector3 position, IgUnit gravedigger)
	{
		// Without a description no object is spawned, and any money text appears at the pickup
		// position instead.
		IgLootObject o = desc != null ? IgLootObject.Create(desc.prefab, position) : null;
		if (money != 0)
		{
			string moneyNumber = money.ToString();
			Vector3 p = o != null && o.flyoutPos != null ? o.flyoutPos.position : position;
			IgCombatUI.i.CreateUnitActionPointsAt(p, moneyNumber, IgCombatUI.i.MoneyPointsColor, false);
		}
	}
}


[SaveGameSerialize()]
public class IgLootMoney : IgLootCommon
{
	public IgLootMoney(int money) : base(IgDatabase.i.GetLootByIndex("money"), money) {}
	public IgLootMoney() {}
}

[SaveGameSerialize()]
public class IgLootChest : IgLootCommon
{
	public IgLootChest(IgDatabase.Loot desc) : base(desc, 0) {}
	public IgLootChest(IgDatabase.Loot desc, int money) : base(desc, money) {}
	public IgLootChest() {}
}

[SaveGameSerialize()]
public class IgLootBonus : IgLoot
{
	[Serialize()]
	private IgSkill bonus;

	public IgLootBonus(IgSkill bonus) 
	{ 
		this.bonus = bonus;
	}

	public IgLootBonus() {}

	public void Pickup(Vector3 position, IgUnit gravedigger)
	{
		IgCoord c = IgGrid.i.RemapToCoord(position);
		// A skill with a drop object is placed on the grid cell under the position. Otherwise it
		// is used right away, on its owner or on that cell.
		if (bonus.dropObject != null)
		{
			var dop = IgCombat.i.AddDropObject(bonus, c);

			if (IgGuideDialog.NeedShowBonusDialog())
			{
				//Unit will wait for dialog, and then will added to log
				if (gravedigger)
					gravedigger.InterruptFollowPath();

				IgGuideDialog.ShowBonusDialog(dop.model);
			}
		}
		else
		{
			if (bonus.useOnSelf)
				IgCombat.i.UseSkill(bonus, bonus.owner, false);
			else
				IgCombat.i.UseSkill(bonus, c);
		}
	}
}

[Serialization.SpecialistProvider]
public class SerializeLootAsString : Serialization.ISpecialist 
{
	public SerializeLootAsString() {}
	
	public object Serialize(object value)
	{
		return ((IgDatabase.Loot)value).id; 
	}
	
	public object Deserialize(object value)
	{
		string id = (string)value;
		return IgDatabase.i.GetLootByIndex(id);
	}
}
