/*
 * Tests hiring, upgrading, the shop, chests and currency, each against a fresh GameWorld. Db
 * overwrites the database's stats, upgrade tables, general variables and shop items through
 * GameWorld.Set, and Profile adds money to the IgPlayerProfile.i singleton. The builder helpers
 * create only the controls a screen's fields hold. Tests drive screens either by clicking buttons
 * or by invoking private handlers through Call, and they run frames so panel transitions finish.
 * Persistence is checked by saving PlayerPrefs, calling world.Restart, reinstalling Db and reading
 * IgPlayerProfile.i again. Prices are asserted in coins, with gem prices converted at the rates
 * the asserts spell out.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>
/// Jobs 13-16: hiring and upgrading units, the shop, chests, and the currency they are paid in.
/// </summary>
public class EconomyTests
{
	/// <summary>
	/// Id of the one unit for sale. It is appended to the starting units in Db, and every test that
	/// hires, upgrades or prices a unit uses it.
	/// </summary>
	const string Unit = "CHA_Test_1";

	// The database records the profile and these jobs read: the five starting units (InitInventory
	// equips them), one unit for sale with a two-row health table, the general variables and two shop items.
	static IgDatabase Db()
	{
		// Starts from GameWorld.Database and replaces its record arrays in place rather than
		// building a new database.
		IgDatabase db = GameWorld.Database();
		var stats = new List<IgDatabase.Stat>();
		// Only Unit gets a price (2), so the starting units cost nothing. Each stat gets its own
		// skill records, but they share the ids gun, sa and sb, which the secondary upgrade tables
		// below are keyed on.
		foreach (string id in GameWorld.firstProfileUnits.Append(Unit))
			stats.Add(new IgDatabase.Stat { id = id, health = 10, resources = new IgDatabase.Stat.Resources(), price = id == Unit ? 2 : 0,
				primary_skill = CombatScene.Skill("gun", IgDatabase.Skill.Target.Enemy), secondary_skill_a = CombatScene.Skill("sa", IgDatabase.Skill.Target.Self),
				secondary_skill_b = CombatScene.Skill("sb", IgDatabase.Skill.Target.Self) });
		GameWorld.Set(db, "stats", stats.ToArray());
		// The same row object is listed twice, so the health table has two levels, each with cap
		// 1, +5 health and a price of 3000. AnUpgradePastTheTableEndChangesNothing relies on there
		// being exactly two rows.
		var row = new IgDatabase.PrimaryUpgrade.Content { cap = 1, delta = 5, price = 3000 };
		GameWorld.Set(db, "primaryUpgrades", new List<IgDatabase.PrimaryUpgrade> { new IgDatabase.PrimaryUpgrade { charId = Unit,
			health = new List<IgDatabase.PrimaryUpgrade.Content> { row, row }, armor = new List<IgDatabase.PrimaryUpgrade.Content>(), ap = new List<IgDatabase.PrimaryUpgrade.Content>() } });
		GameWorld.Set(db, "secondaryUpgrades", new List<IgDatabase.SecondaryUpgrade>(System.Array.ConvertAll(new[] { "gun", "sa", "sb" },
			id => new IgDatabase.SecondaryUpgrade { skillId = id, skillupgrades = new List<IgDatabase.SecondaryUpgrade.Content>() })));
		GameWorld.Set(db, "generalVariables", new IgDatabase.GeneralVariables { cap_unlock_gems_step = 2, chest_brown_coins = 500 });
		// The shop items go into the dictionary the database already holds, not into a copy, so
		// lookups by id find them.
		var items = (Dictionary<string, IgDatabase.ShopItem>)GameWorld.Get(db, "shopItemsIndex");
		foreach (string id in new[] { "i_medikit_1", "i_dmg_boost_small" })
			items[id] = new IgDatabase.ShopItem { id = id, packs = new List<IgDatabase.ShopItemPack>() };
		return db;
	}

	/// <summary>
	/// Adds to whatever the new profile holds. The asserts treat the result as the whole balance:
	/// Profile(500) followed by a 500 spend leaves 0.
	/// </summary>
	static IgPlayerProfile Profile(int money)
	{
		IgPlayerProfile p = IgPlayerProfile.i;
		p.AddMoney(money);
		return p;
	}

	static T Make<T>() where T : Component
	{
		return new GameObject(typeof(T).Name).AddComponent<T>();
	}

	// Gives each named field of a screen a fresh control of the field's type.
	static void Rig(object screen, params string[] fields)
	{
		foreach (string name in fields)
		{
			// Private fields are included. A name that matches no field leaves f null, and the
			// next line then throws.
			FieldInfo f = screen.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			// The control is created from the field's declared type, so that type must derive from
			// Component.
			f.SetValue(screen, new GameObject(name).AddComponent(f.FieldType));
		}
	}

	static void Call(object screen, string method, params object[] args)
	{
		// Reaches non-public handlers such as clickUpgradeImpl or OnOpenChest. The args must match
		// the method's parameters, and an exception thrown inside comes back wrapped in
		// TargetInvocationException.
		screen.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(screen, args);
	}

	// A text list with the page and dot prefabs it copies.
	static IgListText ListText(GameObject parent)
	{
		IgListText list = MenuKit.Child(parent, "list").AddComponent<IgListText>();
		// Both templates are deactivated before their components go on, so nothing on them starts
		// before the list takes them.
		GameObject page = new GameObject("page");
		page.SetActive(false);
		page.AddComponent<UIListItemContainer>();
		MenuKit.Child(page, "_text").AddComponent<SpriteText>();
		list.prefabContainer = Engine.Prefab(page);
		GameObject dot = new GameObject("dot");
		dot.SetActive(false);
		dot.AddComponent<UIStateToggleBtn>();
		list.prefabPunct = Engine.Prefab(dot);
		MenuKit.Fill(list, list.gameObject, 1);
		return list;
	}

	// Gives a sprite its named states, one frame each.
	static void States(AutoSpriteBase sprite, params string[] names)
	{
		// Each state gets one frame covering the whole texture. UnitScreen uses this for the lock
		// sprite's empty, uncap and upgr states.
		sprite.states = System.Array.ConvertAll(names, n => new TextureAnim { name = n, spriteFrames = new[] { new CSpriteFrame { uvs = new Rect(0, 0, 1, 1) } } });
	}

	// ---- currency ----

	[Fact]
	public void SavedGemsBecomeCoinsWhenTheProfileLoads()
	{
		using (var world = new GameWorld())
		{
			Db();
			IgPlayerProfile p = Profile(1000);
			p.AddGems(3);
			// Save(true) followed by PlayerPrefs.Save writes the gems out before Restart, so the
			// reload is what converts them.
			p.Save(true);
			PlayerPrefs.Save();

			world.Restart();
			Db();
			IgPlayerProfile loaded = IgPlayerProfile.i;

			// round(3 * 7500 * 1.1 / 100) * 100 = 24800
			Assert.Equal(1000 + 24800, loaded.money);
			Assert.Equal(0, loaded.gems);
			// The converted gems are recorded in gemsConversion.gems, while the gem balance itself
			// reads 0.
			Assert.Equal(3, loaded.gemsConversion.gems);
		}
	}

	[Fact]
	public void PricesAreConvertedToCoinsByTheConverterRates()
	{
		using (new GameWorld())
		{
			Db();
			Profile(0);
			// A stat price of 2 is asserted as 20000 coins, and a mission pack price_buy of 2 as
			// 30000.
			Assert.Equal(20000, IgCurrencyConverter.GetUnitBuyPrice(Unit).price);
			Assert.Equal(30000, IgCurrencyConverter.GetMissionPackBuyPrice(new IgDatabase.MissionPack { price_buy = 2 }).price);
			Assert.Equal(2 * 3 * 7500, IgCurrencyConverter.GetUnitCapPrice(3).price);
			// A gem price is multiplied by 7500. Without a price_type the price stays as given,
			// here 400.
			Assert.Equal(4 * 7500, IgCurrencyConverter.GetAmmunitionBasePrice(new IgDatabase.Ammunition { price = 4, price_type = IgCurrency.Gems }).price);
			Assert.Equal(400, IgCurrencyConverter.GetAmmunitionBasePrice(new IgDatabase.Ammunition { price = 400 }).price);
			// A chest priced at 3 gems is reported in IgCurrency.Money as 60000 coins.
			IgCurrencyConverter.Price chest = IgCurrencyConverter.GetChestOpenPrice(new IgDatabase.Loot { open_price = 3, open_currency = IgCurrency.Gems });
			Assert.Equal(IgCurrency.Money, chest.curr);
			Assert.Equal(60000, chest.price);
		}
	}

	[Fact]
	public void SpendingMoreThanTheBalanceIsRefusedAndSpendsNothing()
	{
		using (new GameWorld())
		{
			Db();
			IgPlayerProfile p = Profile(500);
			// 501 exceeds the 500 balance, so it is refused and the balance is unchanged. Exactly
			// 500 is allowed and leaves 0.
			Assert.False(IgCurrencyConverter.SpentCurrency(new IgCurrencyConverter.Price { price = 501 }, IgReasonForSpending.PurchaseItem));
			Assert.Equal(500, p.money);
			Assert.True(IgCurrencyConverter.SpentCurrency(new IgCurrencyConverter.Price { price = 500 }, IgReasonForSpending.PurchaseItem));
			Assert.Equal(0, p.money);
		}
	}

	// ---- units ----

	// The unit for sale gets a body that gives it one item slot, and the body's model (with the GUI anchor's).
	static void WithBody(IgDatabase db)
	{
		// The body is the fourth ammunition entry, and the first three stay null. The sound arrays
		// are empty rather than null.
		db.GetStatById(Unit).resources = new IgDatabase.Stat.Resources { ammunition = new[] { null, null, null, "a_body" }, step_sounds = new string[0], die_sounds = new string[0], gui_anchor = "Prefabs/Anchor" };
		GameWorld.Set(db, "ammunitions", new[] { new IgDatabase.Ammunition { id = "a_body", type = IgDatabase.Ammunition.AmmunitionType.BODY, owners = new[] { Unit }, slot_change = 1 } });
		GameWorld.Set(db, "ammunitionSources", new[] { new IgDatabase.AmmunitionSource { id = "a_body", prefabs = new[] { "Prefabs/Body" } } });
		// Both assets are inactive prefabs with an Animation, registered under their resource
		// paths so that the body and the GUI anchor load by those names.
		foreach (string asset in new[] { "Prefabs/Body", "Prefabs/Anchor" })
		{
			GameObject model = new GameObject(asset);
			model.SetActive(false);
			model.AddComponent<Animation>();
			Engine.Prefab(model, asset);
		}
	}

	// An item slot of the arc: its button, trash panel, icon and background, found by name (IgPrefabClassConstructor).
	static IgInfoArc.Slot Slot(GameObject parent, int index)
	{
		GameObject obj = MenuKit.Child(parent, "slot" + index);
		GameObject button = MenuKit.Child(obj, "button");
		button.AddComponent<UIButton>();
		button.AddComponent<IgGUIInputHelper>();
		MenuKit.Child(obj, "trashpanel").AddComponent<UIPanel>();
		MenuKit.Child(obj, "icon").AddComponent<SimpleSprite>();
		MenuKit.Child(obj, "green").AddComponent<SimpleSprite>();
		return new IgInfoArc.Slot { obj = obj };
	}

	// A row of the unit screen's list: the button, its value texts, its name and its icon.
	static GameObject Row()
	{
		// Inactive before its components go on. The list's rows are later found by object name,
		// such as HEALTH or sa_kill.
		GameObject row = new GameObject("row");
		row.SetActive(false);
		row.AddComponent<UIListItemContainer>();
		row.AddComponent<UIButton>();
		row.AddComponent<IgGUIInputHelper>();
		MenuKit.Child(row, "znachenie").AddComponent<SpriteText>();
		MenuKit.Child(row, "znacheniePlus").AddComponent<SpriteText>();
		GameObject name = MenuKit.Child(row, "name");
		name.AddComponent<SpriteText>();
		name.AddComponent<IgLocalized>();
		MenuKit.Child(row, "icon").AddComponent<SimpleSprite>();
		return Engine.Prefab(row);
	}

	/// <summary>The unit screen with the panels and managers it uses.</summary>
	static UnitInfoNew UnitScreen()
	{
		// The GUI manager, the icons manager and the money panel exist before UnitInfoNew is
		// built. The screen's list text and row template are set in the callback MenuKit.Screen
		// passes the new screen.
		Make<IgGUIManager>().trash = new GameObject("trash");
		MenuKit.Screen<IgIconsManager>();
		MenuKit.Screen<IgMainMenu_Logic_MoneyGemsPanel>();
		UnitInfoNew info = MenuKit.Screen<UnitInfoNew>(u =>
		{
			u.descriptionListText = ListText(u.gameObject);
			u.prButton = Row();
		});
		States(info.isLocked, "empty", "uncap", "upgr");
		return info;
	}

	// The row of the named characteristic in the unit screen's list.
	static IgGUIInputHelper Row(UnitInfoNew info, string name)
	{
		// Scans every item of the left scroll list and takes the first whose object name matches.
		// First throws if no row has that name, which is how a missing row fails a test.
		return Enumerable.Range(0, info.scrollLeft.Count).Select(i => info.scrollLeft.GetItem(i).gameObject.GetComponent<IgGUIInputHelper>()).First(b => b.gameObject.name == name);
	}

	// The arc's shop list with its list of owned items: rows of two item buttons, each with its drag handle.
	static IgShopListPanel_Logic ShopList(GameObject parent)
	{
		// Each row has a left and a right half. Each item has a tap button and a drag handle, both
		// toggle buttons with input helpers.
		GameObject row = new GameObject("row");
		row.SetActive(false);
		row.AddComponent<UIListItemContainer>();
		MenuKit.Child(row, "_left");
		MenuKit.Child(row, "_right");
		GameObject item = new GameObject("item");
		item.SetActive(false);
		foreach (string b in new[] { "btn", "drag_btn" })
			MenuKit.Child(item, b).AddComponent<UIStateToggleBtn>().gameObject.AddComponent<IgGUIInputHelper>();
		MenuKit.Child(item, "icon").AddComponent<SimpleSprite>();
		MenuKit.Child(item, "modificator").AddComponent<IgAutoSetupIcon>();
		MenuKit.Child(item, "_count").AddComponent<SpriteText>();
		MenuKit.Child(item, "_count_plus").AddComponent<SpriteText>();
		IgShopListPanel_Logic list = MenuKit.Child(parent, "shopList").AddComponent<IgShopListPanel_Logic>();
		list.prefabDoubleComponent = Engine.Prefab(row);
		list.prefabShopItem = Engine.Prefab(item);
		// The list's only state is the owned-items one, filled from the list's own object just
		// like the list.
		var owned = new IgShopListPanel_Logic.ListState { state = IgShopListPanel_Logic.ShopListState.ITEMS_IS };
		MenuKit.Fill(owned, list.gameObject, 1);
		list.listStates = new[] { owned };
		MenuKit.Fill(list, list.gameObject, 1);
		return list;
	}

	[Fact]
	public void HiringUpgradingAndUncappingAUnitPayEachPriceAndAreSaved()
	{
		using (var world = new GameWorld())
		{
			WithBody(Db());
			// 100000 coins covers the hire (20000), one health upgrade (3000) and one uncap
			// (15000), leaving 62000 at the end.
			IgPlayerProfile p = Profile(100000);
			// A player who has seen the unit screen's hints, and has bought a medikit in the shop.
			foreach (IgPlayerProfile.TutorialHint hint in System.Enum.GetValues(typeof(IgPlayerProfile.TutorialHint)))
				p.SetHint(hint);
			p.AddShopItem("i_medikit_1");
			UnitInfoNew info = UnitScreen();
			// The confirmation shade switches off when dismissed.
			info.fullPanel.deactivateAllOnDismiss = true;
			// Hidden at once, so the first upgrade press starts with no confirmation pending.
			info.fullPanel.DismissImmediate();
			IgInfoArc arc = MenuKit.Screen<IgInfoArc>(a =>
			{
				a.infoNew = info;
				a.slots = new[] { Slot(a.gameObject, 0) };
				a.shopList = ShopList(a.gameObject);
			});
			// The team screen's model of the unit, and the arc shown for it.
			var picked = new IgTeam_Logic.UnitModel { unit = Make<IgUnit>() };
			picked.SetUnit(Unit, null);
			arc.StandartShow(picked.unit, true, true, true, false, true);
			// Sixty frames after each click let panel transitions finish before the next step
			// reads any state.
			GameWorld.Frames(60);

			// The unit's name opens the unit screen at the hire price: the first press asks to confirm, the second hires.
			arc.unitButton.Click();
			GameWorld.Frames(60);
			info.buttonUpgr.Click();
			GameWorld.Frames(60);
			// After one press nothing is bought or paid. The second press confirms and pays the
			// 20000 hire price.
			Assert.False(p.UnitWasBuy(Unit));
			info.buttonUpgr.Click();
			GameWorld.Frames(60);
			Assert.True(p.UnitWasBuy(Unit));
			Assert.Equal(100000 - 20000, p.money);

			// The equip button opens the shop; the medikit dragged from its list onto the slot is equipped.
			arc.equipButton.Click();
			GameWorld.Frames(60);
			// The drop goes straight through the list's DropToSlot with slot 0 and the item id,
			// without a simulated drag.
			arc.shopList.DropToSlot(0, "i_medikit_1");
			Assert.Equal("i_medikit_1", arc.slots[0].State);

			// Back on the unit screen, the health row: its upgrade, confirmed; then the cap is reached and the same button uncaps, confirmed.
			arc.unitButton.Click();
			GameWorld.Frames(60);
			// Selecting the HEALTH row retargets buttonUpgr from hiring to the health upgrade. The
			// first press after that only confirms, so the balance stays at 80000.
			Row(info, "HEALTH").Click();
			GameWorld.Frames(60);
			info.buttonUpgr.Click();
			GameWorld.Frames(60);
			Assert.Equal(80000, p.money);
			info.buttonUpgr.Click();
			GameWorld.Frames(60);
			// The second press pays the row's 3000 and health reaches level 1, which fills the
			// row's cap of 1. The next two presses confirm and then pay the uncap, 2 * 1 * 7500 =
			// 15000, the same form as GetUnitCapPrice(3) = 2 * 3 * 7500 in the converter test.
			Assert.Equal(80000 - 3000, p.money);
			info.buttonUpgr.Click();
			GameWorld.Frames(60);
			info.buttonUpgr.Click();
			GameWorld.Frames(60);
			Assert.Equal(77000 - 2 * 1 * 7500, p.money);

			// PlayerPrefs is flushed before Restart, and WithBody(Db()) is rerun so the reloaded
			// profile resolves against the same records.
			PlayerPrefs.Save();
			world.Restart();
			WithBody(Db());
			IgPlayerProfile loaded = IgPlayerProfile.i;
			IgUnitUpgrades saved = loaded.GetUnitInfo(Unit).upgrades;
			Assert.Equal(100000 - 20000 - 3000 - 2 * 1 * 7500, loaded.money);
			Assert.True(loaded.UnitWasBuy(Unit));
			// Level 1 and +5 health come from the one paid upgrade, and the cap reads 2 after the
			// uncap.
			Assert.Equal(1, saved.stats[(int)IgUnitUpgrades.ParamType.Health].level);
			Assert.Equal(5, saved.stats[(int)IgUnitUpgrades.ParamType.Health].up);
			Assert.Equal(2, saved.UnitUpgradeCap);
			Assert.Equal(new[] { "i_medikit_1" }, loaded.GetShopItemsFromUnit(Unit));
			// A bought unit has no hire price left.
			Assert.Equal(0, IgCurrencyConverter.GetUnitBuyPrice(Unit).price);
		}
	}

	[Fact]
	public void TheSecondarySkillTabListsTheSkillsOnKillEffect()
	{
		using (new GameWorld())
		{
			IgDatabase db = Db();
			WithBody(db);
			// The hero's first secondary skill has an effect on a kill.
			db.GetStatById(Unit).secondary_skill_a.on_kill = new[] { CombatScene.Skill("sa_kill", IgDatabase.Skill.Target.Enemy) };
			Profile(0);
			UnitInfoNew info = UnitScreen();
			IgInfoArc arc = MenuKit.Screen<IgInfoArc>(a =>
			{
				a.infoNew = info;
				a.slots = new[] { Slot(a.gameObject, 0) };
			});
			var picked = new IgTeam_Logic.UnitModel { unit = Make<IgUnit>() };
			picked.SetUnit(Unit, null);
			arc.StandartShow(picked.unit, true, true, true, false, true);
			GameWorld.Frames(60);

			// The unit screen's SA tab (its control named as the screen knows it) lists the skill's on-kill effect.
			info.tapSA.gameObject.name = "SA";
			arc.unitButton.Click();
			GameWorld.Frames(60);
			info.tapSA.Click();
			GameWorld.Frames(60);
			// Row throws when no row has that name, so reaching NotNull already shows the row
			// exists.
			Assert.NotNull(Row(info, "sa_kill"));
		}
	}

	[Fact]
	public void AnUpgradePastTheTableEndChangesNothing()
	{
		using (new GameWorld())
		{
			IgDatabase db = Db();
			// The helper writes to the profile's own upgrades object, so buys made through it show
			// up in upgrades.stats.
			IgUnitUpgrades upgrades = Profile(0).GetUnitInfo(Unit).upgrades;
			var helper = new IgUnitUpgradeHelper(db.GetStatById(Unit), upgrades);
			// Three buys against a two-row table: the first two add 5 each (level 2, +10 health),
			// and the third finds no row and changes nothing.
			for (int i = 0; i < 3; i++)
				helper.BuyParamUpgrade(IgUnitUpgrades.ParamType.Health, null);

			Assert.Equal(2, helper.GetParamUpgradeLevel(IgUnitUpgrades.ParamType.Health));
			Assert.Equal(10, upgrades.stats[(int)IgUnitUpgrades.ParamType.Health].up);
			// The price at level 2, one past the last row, reads 0.
			Assert.Equal(0, helper.GetParamUpgradePrice(IgUnitUpgrades.ParamType.Health, 2).price);
		}
	}

	[Fact]
	public void HiringWithoutTheMoneyOnTheUnitScreenIsRefusedWithTheNoMoneyMessage()
	{
		using (new GameWorld())
		{
			Db();
			// 19999 is one coin short of the 20000 hire price.
			IgPlayerProfile p = Profile(19999);
			Make<IgGUIManager>();
			Make<IgMainMenu_Logic_MoneyGemsPanel>();
			UnitInfoNew screen = Make<UnitInfoNew>();
			// Only the fields the buy path touches are rigged, and the no-money message gets its
			// own child controls.
			Rig(screen, "buttonUpgr", "fullPanel", "logoUpgradePanel", "buttonUpgrPanel", "pricePanel", "plashkaDownPanel", "nomoneyMessage");
			Rig(screen.nomoneyMessage, "parentPanel", "yesBtn", "noBtn", "blockPanel", "message");
			screen.buttonUpgr.gameObject.AddComponent<MeshRenderer>();
			IgUnit unit = Make<IgUnit>();
			((IgUnitDesc)GameWorld.Get(unit, "desc")).statId = Unit;
			GameWorld.Set(screen, "unit", unit);
			GameWorld.Set(screen, "mainCharacter", "UNIT");

			// The confirm panel is up, so this is the press that buys: 20000 is more than there is.
			Call(screen, "clickUpgradeImpl");
			// Up to 200 frames are allowed for the message to show. Money and ownership are still
			// unchanged afterwards.
			Assert.True(GameWorld.Frames(() => screen.nomoneyMessage.IsShow, 200));
			Assert.Equal(19999, p.money);
			Assert.False(p.UnitWasBuy(Unit));
		}
	}

	// ---- shop ----

	// The shop panel with the controls its fields hold, one pack button made from a button prefab, and
	// the toolkit manager that the no-money message reports to.
	static IgShopInfo Shop()
	{
		Make<IgGUIManager>();
		IgShopInfo shop = Make<IgShopInfo>();
		// Only the controls that the shop's button setup and buy steps read are rigged.
		Rig(shop, "hidePackButtonsPanel", "hideElementsPanel", "downPanel", "downNonePanel", "downSprite", "bigButtonPanel", "fadePanel",
			"ammoButton", "ammoText", "bigPrice", "moneyIcon", "message");
		Rig(shop.message, "parentPanel", "yesBtn", "noBtn", "blockPanel", "message");
		shop.bigPrice.gameObject.AddComponent<MeshRenderer>();
		// The confirm step reads whether the fade panel is shown, so it switches off when dismissed.
		shop.fadePanel.deactivateAllOnDismiss = true;
		// The pack template is an active plain object with a panel, an input helper and three text
		// children. Start is called by hand once everything is set.
		shop.prefabPackButon = new GameObject("pack");
		shop.prefabPackButon.AddComponent<UIPanel>();
		shop.prefabPackButon.AddComponent<IgGUIInputHelper>();
		foreach (string text in new[] { "_count", "_price", "_promo" })
			new GameObject(text).AddComponent<SpriteText>().transform.parent = shop.prefabPackButon.transform;
		// One pack slot, so that packs[0].button exists once SetButtons has run for an item with
		// one pack.
		shop.packs = new[] { new IgShopInfo.ShopPackButton { parent = new GameObject("packs") } };
		shop.Start();
		return shop;
	}

	// Shows an item's buy controls, as StandartShow does for the item picked in the list.
	static void Show(IgShopInfo shop, object item, IgUnit unit)
	{
		// Sets the private item and _unit fields and calls SetButtons directly. item may be a
		// ShopItem or an Ammunition, and unit may be null.
		GameWorld.Set(shop, "item", item);
		GameWorld.Set(shop, "_unit", unit);
		Call(shop, "SetButtons");
	}

	[Fact]
	public void BuyingAnItemPackPaysItsPriceAndAddsTheItems()
	{
		using (var world = new GameWorld())
		{
			Db();
			IgPlayerProfile p = Profile(5000);
			IgShopInfo shop = Shop();
			// A pack of 3 medikits for 4000: from 5000, one purchase leaves 1000, which is too
			// little for a second.
			var pack = new IgDatabase.ShopItemPack { id = "p", contains_id = "i_medikit_1", amount = 3, shop_price_coins = 4000 };
			Show(shop, new IgDatabase.ShopItem { id = "i_medikit_1", packs = new List<IgDatabase.ShopItemPack> { pack } }, null);
			// Counted first, so the asserts hold however many medikits a new profile starts with.
			int before = p.GetShopItemCount("i_medikit_1");

			// The click buys at once, with no confirm step, unlike the ammunition buy below.
			shop.packs[0].button.Click();

			Assert.Equal(1000, p.money);
			Assert.Equal(before + 3, p.GetShopItemCount("i_medikit_1"));

			// Not enough left for a second pack: the no-money message instead, nothing bought.
			shop.packs[0].button.Click();
			Assert.True(shop.message.IsShow);
			Assert.Equal(1000, p.money);
			Assert.Equal(before + 3, p.GetShopItemCount("i_medikit_1"));

			PlayerPrefs.Save();
			world.Restart();
			Db();
			Assert.Equal(before + 3, IgPlayerProfile.i.GetShopItemCount("i_medikit_1"));
		}
	}

	[Fact]
	public void BuyingAmmunitionAsksToConfirmThenPaysTheSalePrice()
	{
		using (new GameWorld())
		{
			IgDatabase db = Db();
			IgPlayerProfile p = Profile(40000);
			// 4 gems are shown and charged as 4 * 7500 = 30000 coins, which the 40000 balance
			// covers.
			var ammo = new IgDatabase.Ammunition { id = "a_gun", price = 4, price_type = IgCurrency.Gems, owners = new[] { Unit } };
			GameWorld.Set(db, "ammunitions", new[] { ammo });
			IgShopInfo shop = Shop();
			IgUnit unit = Make<IgUnit>();
			IgUnitDesc desc = (IgUnitDesc)GameWorld.Get(unit, "desc");
			desc.statId = Unit;
			desc.ammunitions = new[] { "a_gun" };
			Show(shop, ammo, unit);
			Assert.Equal("30000", shop.bigPrice.Text);

			// The first click only shows the fade panel as the confirm step. The second, with that
			// panel active, pays and writes a_gun into the first ammunition entry of the unit's
			// saved desc.
			shop.ammoButton.Click();
			Assert.True(Util.IsActiveSafe(shop.fadePanel.gameObject));
			Assert.Equal(40000, p.money);
			Assert.False(p.AmmunitionWasBuyed("a_gun"));

			shop.ammoButton.Click();
			Assert.Equal(40000 - 4 * 7500, p.money);
			Assert.True(p.AmmunitionWasBuyed("a_gun"));
			Assert.Equal("a_gun", p.GetUnitInfo(Unit).desc.ammunitions[0]);
		}
	}

	[Fact]
	public void AmmunitionWithoutTheMoneyShowsTheNoMoneyMessage()
	{
		using (new GameWorld())
		{
			IgDatabase db = Db();
			IgPlayerProfile p = Profile(100);
			// 400 coins against a balance of 100: the message shows instead of the fade panel, so
			// no confirm step begins.
			var ammo = new IgDatabase.Ammunition { id = "a_gun", price = 400 };
			GameWorld.Set(db, "ammunitions", new[] { ammo });
			IgShopInfo shop = Shop();
			Show(shop, ammo, null);

			shop.ammoButton.Click();

			Assert.True(shop.message.IsShow);
			Assert.False(Util.IsActiveSafe(shop.fadePanel.gameObject));
			Assert.Equal(100, p.money);
		}
	}

	[Fact]
	public void AmmunitionIsCheaperByTheDiscountsOfBoughtEarlierOnesButNotBelow100()
	{
		using (new GameWorld())
		{
			Db();
			IgPlayerProfile p = Profile(0);
			// Once bought, first discounts by 300 the ammunition that name it as prev, here second
			// and third.
			var first = new IgDatabase.Ammunition { id = "a1", price = 1000, discount = 300 };
			var second = new IgDatabase.Ammunition { id = "a2", price = 1000, prev = first };
			var third = new IgDatabase.Ammunition { id = "a3", price = 400, prev = first };
			Assert.Equal(1000, IgCurrencyConverter.GetAmmunitionSalePrice(second).price);

			p.BuyAmmunition("a1");
			Assert.Equal(700, IgCurrencyConverter.GetAmmunitionSalePrice(second).price);
			// second costs 1000 - 300 = 700, and third costs 400 - 300 = 100.
			Assert.Equal(100, IgCurrencyConverter.GetAmmunitionSalePrice(third).price);
		}
	}

	// ---- chests ----

	static IgChestStorage Storage(IgDatabase.Loot loot)
	{
		// Fills the private panel arrays and a single chest button selected at index 0, so the
		// handlers can run without ShowStorage.
		IgChestStorage storage = Make<IgChestStorage>();
		// One panel per step, so each step's follow-up waits for its panel's transition.
		foreach (string f in new[] { "chestStoragePanels", "chestOpenConfirmPanels", "chestRemoveConfirmPanels", "noMoneyPanels", "chestRandomPanels", "chestRemoveResultPanels" })
			GameWorld.Set(storage, f, new UIPanel[] { Make<UIPanel>() });
		// The button's price comes from GetChestOpenPrice, the conversion checked in the converter
		// test.
		GameWorld.Set(storage, "chestButtons", new[] { new IgChestStorage.ChestButton { loot = loot, price = IgCurrencyConverter.GetChestOpenPrice(loot) } });
		GameWorld.Set(storage, "currentChestIndex", 0);
		// Starts in STORAGE, the state the open and remove handlers step from.
		storage.currentChestState = IgChestStorage.ChestState.STORAGE;
		return storage;
	}

	static IgDatabase.Loot Chest(IgDatabase db, string id, int price)
	{
		// The chest's only item is coins, with chance 1.
		var loot = new IgDatabase.Loot { id = id, open_price = price, items = new List<IgDatabase.ChestItem> { new IgDatabase.ChestItem { id = "coins", chance = 1 } } };
		// Replaces the whole loot list with this one chest.
		GameWorld.Set(db, "loot", new List<IgDatabase.Loot> { loot });
		return loot;
	}

	// The storage window as the editor builds it: a chest button made from its prefab in each of two places, and one panel per step.
	static IgChestStorage ChestStorage()
	{
		// Unlike Storage, this builds the window through MenuKit.Screen, with a real chest button
		// template in two placements.
		new GameObject("IgGUIManager").AddComponent<IgGUIManager>().trash = new GameObject("trash");
		GameObject chest = new GameObject("chest");
		chest.SetActive(false);
		MenuKit.Child(chest, "button").AddComponent<UIButton>().gameObject.AddComponent<IgGUIInputHelper>();
		MenuKit.Child(chest, "chestName").AddComponent<SpriteText>().gameObject.AddComponent<IgLocalized>();
		MenuKit.Child(chest, "chestIcon").AddComponent<IgAutoSetupIcon>();
		MenuKit.Child(chest, "currIcon").AddComponent<IgAutoSetupIcon>();
		MenuKit.Child(chest, "priseText").AddComponent<SpriteText>();
		MenuKit.Child(chest, "noChestObject");
		return MenuKit.Screen<IgChestStorage>(s =>
		{
			s.chestButtonPrefab = Engine.Prefab(chest);
			s.chestButtons = new[] { new IgChestStorage.ChestButton { placement = MenuKit.Child(s.gameObject, "place0") },
				new IgChestStorage.ChestButton { placement = MenuKit.Child(s.gameObject, "place1") } };
			foreach (string f in new[] { "basePanels", "chestStoragePanels", "chestOpenResultPanels", "chestOpenConfirmPanels", "chestRemoveResultPanels", "chestRemoveConfirmPanels", "chestRandomPanels", "noMoneyPanels" })
				GameWorld.Set(s, f, new[] { MenuKit.Child(s.gameObject, f).AddComponent<UIPanel>() });
		});
	}

	[Fact]
	public void OpeningAFirstBrownChestPaysAndGivesTheFirstOpeningReward()
	{
		using (new GameWorld())
		{
			IgDatabase db = Db();
			IgPlayerProfile p = Profile(1000);
			// Brown sits in slot 0 and gold in slot 1, at 600 and 900 coins.
			p.SetLoot(0, "chest_brown");
			p.SetLoot(1, "chest_gold");
			var coins = new List<IgDatabase.ChestItem> { new IgDatabase.ChestItem { id = "coins", chance = 1 } };
			GameWorld.Set(db, "loot", new List<IgDatabase.Loot> { new IgDatabase.Loot { id = "chest_brown", open_price = 600, items = coins }, new IgDatabase.Loot { id = "chest_gold", open_price = 900, items = coins } });
			IgChestStorage storage = ChestStorage();
			int before = p.GetShopItemCount("i_dmg_boost_small");

			// The storage opens on the dearest chest; the player picks the brown one and opens it.
			storage.ShowStorage(null);
			GameWorld.Frames(30);
			// Clicking the button under placement 0 selects the brown chest before openChestButton
			// opens it.
			storage.chestButtons[0].placement.GetComponentInChildren<IgGUIInputHelper>().Click();
			storage.openChestButton.Click();

			// 1000 - 600 leaves 400. The first brown opening also adds one i_dmg_boost_small,
			// empties slot 0, keeps gold in slot 1 and moves the storage to RANDOM.
			Assert.Equal(400, p.money);
			Assert.Equal(before + 1, p.GetShopItemCount("i_dmg_boost_small"));
			Assert.Null(p.loot(0));
			Assert.Equal("chest_gold", p.loot(1));
			Assert.Equal(IgChestStorage.ChestState.RANDOM, storage.currentChestState);
		}
	}

	[Fact]
	public void AChestRewardOfCoinsIsAddedToTheMoney()
	{
		using (new GameWorld())
		{
			IgDatabase db = Db();
			IgPlayerProfile p = Profile(0);
			p.SetLoot(1, "chest_brown");
			IgDatabase.Loot loot = Chest(db, "chest_brown", 0);

			// Called statically with slot 1: adds chest_brown_coins (500) to the money and clears
			// that slot.
			IgChestStorage.AddChestItemToProfile(new IgDatabase.ChestItem { id = "coins" }, loot, 1);

			Assert.Equal(500, p.money);
			Assert.Null(p.loot(1));
		}
	}

	[Fact]
	public void OpeningAChestWithoutTheMoneyKeepsItAndSpendsNothing()
	{
		using (new GameWorld())
		{
			IgDatabase db = Db();
			IgPlayerProfile p = Profile(100);
			p.SetLoot(0, "chest_gold");
			IgChestStorage storage = Storage(Chest(db, "chest_gold", 600));

			// 600 against 100: the handler moves to NOMONEY, and neither the money nor the slot
			// changes.
			Call(storage, "OnOpenChest");

			Assert.Equal(IgChestStorage.ChestState.NOMONEY, storage.currentChestState);
			Assert.Equal(100, p.money);
			Assert.Equal("chest_gold", p.loot(0));
		}
	}

	[Fact]
	public void RemovingAChestTakesAConfirmingSecondPress()
	{
		using (new GameWorld())
		{
			IgDatabase db = Db();
			IgPlayerProfile p = Profile(0);
			p.SetLoot(0, "chest_green");
			IgChestStorage storage = Storage(Chest(db, "chest_green", 600));

			// The first press only moves to REMCONF. The second removes the chest and ends in
			// REMEND, charging nothing.
			Call(storage, "OnRemoveChest");
			Assert.Equal(IgChestStorage.ChestState.REMCONF, storage.currentChestState);
			Assert.Equal("chest_green", p.loot(0));

			Call(storage, "OnRemoveChest");
			Assert.Equal(IgChestStorage.ChestState.REMEND, storage.currentChestState);
			Assert.Null(p.loot(0));
			Assert.Equal(0, p.money);
		}
	}

	[Fact]
	public void TheChestStorageIsFullWhenEveryOneOfItsSlotsHoldsAChest()
	{
		using (new GameWorld())
		{
			Db();
			IgPlayerProfile p = Profile(0);
			// Every slot but the last gets a chest. IsFullLoot turns true only once slot LOOT_CAP
			// - 1 is also set, and false again after slot 0 is removed.
			for (int i = 0; i < IgPlayerProfile.LOOT_CAP - 1; i++)
				p.SetLoot(i, "chest_brown");
			Assert.False(p.IsFullLoot);
			p.SetLoot(IgPlayerProfile.LOOT_CAP - 1, "chest_gold");
			Assert.True(p.IsFullLoot);
			p.RemoveLoot(0);
			Assert.False(p.IsFullLoot);
		}
	}
}
