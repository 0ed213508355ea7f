#if (DEVELOPMENT_BUILD || UNITY_EDITOR)
#define ENABLE_LOG
#endif

using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Базовый класс для создания игровых событий в игре
/// </summary>
public class BrideRiaEvent
{
	/// <summary>
	/// Подписка на все события
	/// </summary>
	/// <param name="hndlr">Обработчик событий <see cref="BrideRiaEvent"/></param>
	public static void AddHandler(Action<BrideRiaEvent> hndlr)
	{
		Dispatcher.i.AddHandler(hndlr);
	}

	/// <summary>
	/// Удаление подписки на все события
	/// </summary>
	/// <param name="hndlr">Обработчик событий <see cref="BrideRiaEvent"/></param>
	public static void RmHandler(Action<BrideRiaEvent> hndlr)
	{
		Dispatcher.i.RmHandler(hndlr);
	}

	/// <summary>
	/// Отправка события в игру.
	/// </summary>
	/// <param name="evnt">Событие.</param>
	public static void Fire (BrideRiaEvent evnt)
	{
		Dispatcher.i.Fire (evnt);
	}

	/// <summary>
	/// Обработка игрового события.
	/// Метод производит запуск функции OnGameEvent(BrideRiaEvent), которую можно поместить в любой класс в игре.
	/// </summary>
	/// <param name="processor">Объект, содержащий метод обработки данного события.</param>
	/// <param name="evnt">Игровое событие.</param>
	public static void Dispatch(System.Object processor, BrideRiaEvent evnt)
	{
		if (processor == null || evnt == null)
			return;

		Type gameEventType = evnt.GetType();
		Type processorType = processor.GetType();
		MethodInfo method = processorType.GetMethod("OnGameEvent", new Type[]{gameEventType});
		if (method != null)
			method.Invoke(processor, new object[]{evnt});
	}

	/// <summary>
	/// Обработка игрового события.
	/// Метод производит запуск функции OnGameEvent(BrideRiaEvent), которую можно поместить в любой класс в игре.
	/// </summary>
	/// <param name="processor">Объект, содержащий метод обработки данного события.</param>
	/// <param name="evnt">Игровое событие.</param>
	/// <param name="prms">Params.</param>
	/// <typeparam name="T">Возвращаемое значение.</typeparam>
	public static T Dispatch<T>(System.Object processor, BrideRiaEvent evnt, params object[] prms)
	{
		if (processor != null && evnt != null)
		{
			Type procType = processor.GetType();
			Type evntType = evnt.GetType();
			Type[] tt;
			if (prms != null && prms.Length > 0)
			{
				tt = new Type[prms.Length + 1];
				tt[0] = evntType;
				for(int i = 0; i < prms.Length; ++i)
					tt[i+1] = prms[i].GetType();
			}
			else
			{
				tt = new Type[] { evntType };
			}
			MethodInfo method = procType.GetMethod("OnGameEvent", tt);
			if (method != null)
			{
				object[] p = new object[tt.Length];
				p[0] = evnt;
				if (prms != null)
					for (int i = 0; i < prms.Length; ++i)
						p[i+1] = prms[i];
				System.Object result = method.Invoke(processor, p);
				return (T)result;
			}
		}
		return default(T);
	}

	/// <summary>
	/// Start mission event.
	/// </summary>
	public class MissionStart: BrideRiaEvent
	{
		/// <summary>
		/// The mission.
		/// </summary>
		public IgDatabase.Mission mission;
		/// <summary>
		/// The difficulty.
		/// </summary>
		public IgMissionDifficulty difficulty;
		/// <summary>
		/// Friendly units.
		/// </summary>
		public IgUnit[] team;
	}

	/// <summary>
	/// Mission end (victory/defeat) event.
	/// </summary>
	public class MissionEnd: BrideRiaEvent
	{
		/// <summary>
		/// The mission.
		/// </summary>
		public IgDatabase.Mission mission;
		/// <summary>
		/// The difficulty.
		/// </summary>
		public IgMissionDifficulty difficulty;
		/// <summary>
		/// The mission results.
		/// </summary>
		public System.Object missionResults;
		/// <summary>
		/// Friendly team (IgUnit.Side)
		/// </summary>
		public int team;
		/// <summary>
		/// true if win
		/// </summary>
		public bool victory;
		/// <summary>
		/// true if surrende
		/// </summary>
		public bool surrender;
		/// <summary>
		/// The enemy count.
		/// </summary>
		public int enemies;
		/// <summary>
		/// Number of surviving units.
		/// </summary>
		public int survivors;
		/// <summary>
		/// True if all units of enemy team is dead
		/// </summary>
		public bool boss;
		/// <summary>
		/// True if some one stepped on the targets
		/// </summary>
		public bool perfect;
	}


	/// <summary>
	/// Смерть юнита
	/// </summary>
	public class Death: BrideRiaEvent
	{
		/// <summary>
		/// Погибший юнит
		/// </summary>
		public IgUnit victim;
		/// <summary>
		/// Убийца
		/// </summary>
		public IgUnit killer;
		/// <summary>
		/// Задание
		/// </summary>
		public IgDatabase.Mission mission;
		/// <summary>
		/// Используемый скилл. Метод урона (Если погиб от взрыва, скилл снайпера)
		/// </summary>
		public IgSkill skill;
		/// <summary>
		/// Дистанция (для статистики)
		/// </summary>
		public int distance;
		/// <summary>
		/// Причина смерти
		/// </summary>
		public IgUnit.DieReason reason;

		public bool isGunlayerTarget;
	}

	/// <summary>
	/// Юнит получает урон.
	/// </summary>
	public class Damage: BrideRiaEvent
	{
		/// <summary>
		/// Атакующий юнит
		/// </summary>
		public IgUnit attacker;
		/// <summary>
		/// Цель атаки
		/// </summary>
		public IgUnit target;
		/// <summary>
		/// Урон hp.
		/// </summary>
		public int hp;
		/// <summary>
		/// Урон по броне.
		/// </summary>
		public int armor;
		/// <summary>
		/// Ответный огонь
		/// </summary>
		public bool returnFire;
	}

	/// <summary>
	/// Использование скилла
	/// </summary>
	public class SkillUse: BrideRiaEvent
	{
		/// <summary>
		/// Скилл
		/// </summary>
		public IgSkill skill;
		/// <summary>
		/// Юнит, который использует скилл
		/// </summary>
		public IgUnit owner;
		/// <summary>
		/// Цели, по которым юнит использует скилл
		/// </summary>
		public IgUnit[] targets;
		/// <summary>
		/// Ответный огонь.
		/// </summary>
		public bool returnFire;
	}

	public class SkillEffect : BrideRiaEvent
	{
		public IgUnit unit;
		public IgSkill skill;
		public bool add;
	}

	/// <summary>
	/// Перемещение юнита.
	/// </summary>
	public class Move : BrideRiaEvent
	{
		/// <summary>
		/// Игровой юнит.
		/// </summary>
		public IgUnit unit;
		/// <summary>
		/// Сторона.
		/// </summary>
		public IgUnit.Side side;
		/// <summary>
		/// Количество проделанных шагов.
		/// </summary>
		public int steps;

		public bool special;
	}

	/// <summary>
	/// Юнит входит в новую ячейку (Можно использовать для активации ловушек).
	/// </summary>
	public class UnitInCell : BrideRiaEvent
	{
		/// <summary>
		/// Игровой юнит
		/// </summary>
		public IgUnit unit;
		/// <summary>
		/// Новая ячейка.
		/// </summary>
		public IgCoord newCell;
		/// <summary>
		/// Предыдущая ячейка.
		/// </summary>
		public IgCoord prevCell;
	}

	public class Trigger : BrideRiaEvent
	{
		public bool enter;
		public IgUnit unit;
		public IgCellTrigger trigger;
	}

	/// <summary>
	/// Активирует эффекты предметов.
	/// </summary>
	public class ItemUse : BrideRiaEvent
	{
		public IgSkill item;
		public IgUnit owner;
		public IgUnit target;
	}

	public class ItemPurchase : BrideRiaEvent
	{
		public string item;
		public int count;
		public IgCurrencyConverter.Price price;
	}

	public class ItemTransfer : BrideRiaEvent
	{
		public string item;
		public string unit;
	}

	public class UnitPurchase : BrideRiaEvent
	{
		public string unit;
		public IgCurrencyConverter.Price price;
	}

	public class AmmoPurchase : BrideRiaEvent
	{
		public string id;
		public IgCurrencyConverter.Price price;
	}

	public class UnitUpgrade : BrideRiaEvent
	{
		public string unit;
		public string what;
		public int level;
		public IgCurrencyConverter.Price price;
	}

	/// <summary>
	/// Насколько потрачено или пополнено денег.
	/// </summary>
	public class Money : BrideRiaEvent
	{
		/// <summary>
		/// Количество денег
		/// </summary>
		public int amount;
		/// <summary>
		/// Причина потратил/получил
		/// </summary>
		public IgReasonForSpending reason;
	}

	public class Gems : BrideRiaEvent
	{
		/// <summary>
		/// Количество кристаллов
		/// </summary>
		public int amount;
		/// <summary>
		/// Причина потратил/получил
		/// </summary>
		public IgReasonForSpending reason;
	}

	/// <summary>
	/// Открытие сундука
	/// </summary>
	public class ChestOpen : BrideRiaEvent
	{
		/// <summary>
		/// Идентификатор сундука
		/// </summary>
		public string id;
		/// <summary>
		/// Идентификатор добычи
		/// </summary>
		public string lootId;
		/// <summary>
		/// Сколько денег выпало(0 если нет)
		/// </summary>
		public int money;
		/// <summary>
		/// Какой предмет выпал(null если нет)
		/// </summary>
		public string item;
	}

	/// <summary>
	/// Потеря открываемого сундука
	/// </summary>
	public class ChestLoss : BrideRiaEvent
	{
		/// <summary>
		/// Идентификатор сундука
		/// </summary>
		public string id;
		/// <summary>
		/// Чем потер сундук
		/// </summary>
		public bool removed;
	}

	/// <summary>
	/// Обнаружение противолйника
	/// </summary>
	public class Spotted : BrideRiaEvent
	{
		/// <summary>
		/// Ид юнита через которого обнаружен противник
		/// </summary>
		public int spotterId;
		/// <summary>
		/// Ид юнита которого обнаружил
		/// </summary>
		public int spottedId;
	}

	public class Door : BrideRiaEvent
	{
		public IgDoor door;
	}
	public class Switch : BrideRiaEvent
	{
		public IgSwitch swtch;
	}
	public class Spawn : BrideRiaEvent
	{
		public IgUnit unit;
	}

	/// <summary>
	/// Перед началом сторанения хода.
	/// </summary>
	public class PreStartTurn : BrideRiaEvent
	{
		/// <summary>
		/// <see cref="StartTurn"/>.
		/// </summary>
		public int turn;
		/// <summary>
		/// <see cref="StartTurn"/>.
		/// </summary>
		public IgUnit.Side side;
	}

	/// <summary>
	/// Начало хода.
	/// </summary>
	public class StartTurn : BrideRiaEvent
	{
		/// <summary>
		/// Номер хода.
		/// </summary>
		public int turn;
		/// <summary>
		/// Сторона.
		/// </summary>
		public IgUnit.Side side;
	}

	/// <summary>
	/// Воскрешения юнита.
	/// </summary>
	public class UnitResurrected : BrideRiaEvent
	{
		/// <summary>
		/// Юнит
		/// </summary>
		public string unit;
	}

	/// <summary>
	/// Покупка валюты.
	/// </summary>
	public class CurrencyPurchase : BrideRiaEvent
	{
		/// <summary>
		/// Тип валюты
		/// </summary>
		public IgCurrency type;
		public int amount;
	}

	public class PickupLoot : BrideRiaEvent
	{
		public IgLoot loot;
		public IgUnit dropper;
		public IgUnit gravedigger;
		public PickupLoot() {}
		public PickupLoot(IgLoot _loot, IgUnit _dropper, IgUnit _gravedigger) { loot = _loot; dropper = _dropper; gravedigger = _gravedigger; } 
		public bool isMoney { get { return loot is IgLootMoney; } }
		public bool isChest { get { return loot is IgLootChest; } }
		public bool isBonus	{ get { return loot is IgLootBonus; } }

	}

	/// <summary>
	/// Ответный огонь
	/// </summary>
	public class ReturnFire : BrideRiaEvent
	{
		public enum Mode
		{
			/// <summary>
			/// Не может совершить ответный огонь.
			/// </summary>
			Cant,
			/// <summary>
			/// Ответ огня по правилам.
			/// </summary>
			Normal,
			/// <summary>
			/// Дополнительное использование огня в указанном направлении.
			/// </summary>
			Additional,
			/// <summary>
			/// Дополнительный ответный огонь полученный предметом, можно использовать на любую цель вокруг юнита.
			/// </summary>
			AdditionalByItem,
		}

		/// <summary>
		/// Of whom is to get to shoot
		/// </summary>
		public IgUnit unit;
		/// <summary>
		/// Target of the return fire
		/// </summary>
		public IgUnit target;

		public Mode mode;
	}

	public class BossChangeState : BrideRiaEvent
	{
		/// <summary>
		/// The unit.
		/// </summary>
		public IgUnit unit;
		/// <summary>
		/// Change to stage
		/// </summary>
		public int stage;
	}

	private class Dispatcher : IgSingletonClassic<Dispatcher>
	{
		public void AddHandler(Action<BrideRiaEvent> hndlr)
		{
			if (onEvent != null)
			{
				foreach (var d in onEvent.GetInvocationList())
					if ((Action<BrideRiaEvent>)d == hndlr)
						return;
			}
			onEvent += hndlr;
		}

		public void RmHandler(Action<BrideRiaEvent> hndlr)
		{
			onEvent -= hndlr;
			if (onEvent == null)
				return;
			Delegate[] dArr = onEvent.GetInvocationList();
			onEvent = (Delegate.Combine(dArr) as Action<BrideRiaEvent>);
		}

		public void Fire(BrideRiaEvent evnt)
		{
			Action<BrideRiaEvent> evt = onEvent;
			if (evt != null)
				evt(evnt);
		}

		private event Action<BrideRiaEvent> onEvent;
	}
}
