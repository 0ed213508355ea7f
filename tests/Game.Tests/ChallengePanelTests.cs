/*
 * Checks that tapping the main menu's challenges button shows a list with one row per challenge in
 * the profile. The test builds only what the panel touches: the database from ProgressTests.Db, a
 * GUI manager, the panel with its button, and the list from List, whose item and info templates
 * are inactive and handed over through Engine.Prefab. Input goes through
 * UIManager.instance.DispatchInput, and frames then run so the panel can reach SHOW.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The main menu's challenges panel: its button opens the list of the profile's challenges.
/// </summary>
public class ChallengePanelTests
{
	/// <summary>
	/// Parents through the transform, so GetComponentsInChildren on the parent finds the child.
	/// </summary>
	static GameObject Child(GameObject parent, string name)
	{
		var go = new GameObject(name);
		go.transform.parent = parent.transform;
		return go;
	}

	static TextureAnim State(string name)
	{
		// One frame whose UV rect covers the full width and the lower half of the texture.
		return new TextureAnim { name = name, spriteFrames = new[] { new CSpriteFrame { uvs = new Rect(0, 0, 1, 0.5f) } } };
	}

	// The list's item and description prefabs, and the controls its fields hold.
	static IgChallengeList List(GameObject parent)
	{
		IgChallengeList list = Child(parent, "list").AddComponent<IgChallengeList>();
		list.list = Child(list.gameObject, "scroll").AddComponent<UIScrollList>();
		list.panels = new[] { Child(list.gameObject, "panel").AddComponent<UIPanel>() };

		var item = new GameObject("item");
		// Deactivated before its components go on, so in Unity their Awake never runs on the
		// template itself.
		item.SetActive(false);
		item.AddComponent<UIListItemContainer>();
		Child(item, "btn").AddComponent<UIStateToggleBtn>().states = new[] { State("untap"), State("tap") };
		GameObject name = Child(item, "name");
		name.AddComponent<SpriteText>();
		name.AddComponent<IgLocalized>();
		Child(item, "mod").AddComponent<PackedSprite>().states = new[] { State("current"), State("complete") };
		list.challBtnPref = Engine.Prefab(item);

		var info = new GameObject("info");
		info.SetActive(false);
		info.AddComponent<UIListItemContainer>();
		Child(info, "panel").AddComponent<UIPanel>();
		Child(info, "btn").AddComponent<UIStateToggleBtn>().states = new[] { State("untap"), State("tap") };
		Child(info, "desc").AddComponent<SpriteText>();
		list.challInfoPref = Engine.Prefab(info);
		return list;
	}

	[Fact]
	public void TheChallengesButtonOpensTheListOfTheProfilesCurrentChallenges()
	{
		using (new GameWorld())
		{
			ProgressTests.Db();
			new GameObject("gui").AddComponent<IgGUIManager>();
			var menu = new GameObject("challenges");
			IgChallengePanel panel = menu.AddComponent<IgChallengePanel>();
			GameObject button = Child(menu, "button");
			button.AddComponent<UIButton>();
			panel.button = button.AddComponent<IgGUIInputHelper>();
			panel.list = List(menu);
			Engine.Frame();

			var ptr = new POINTER_INFO { evt = POINTER_INFO.INPUT_EVENT.PRESS, targetObj = button.GetComponent<UIButton>() };
			UIManager.instance.DispatchInput(ptr);
			// The same pointer goes out twice, first as PRESS and then as TAP, both aimed at the
			// button's UIButton.
			ptr.evt = POINTER_INFO.INPUT_EVENT.TAP;
			UIManager.instance.DispatchInput(ptr);
			GameWorld.Frames(10);

			string[] current = IgPlayerProfile.i.currentChallenges.Select(c => c.id).ToArray();
			Assert.Equal(3, current.Distinct().Count());
			Assert.Equal(IgChallengePanel.StateOther.SHOW, panel.CurrentState);
			Assert.True(panel.list.IsShow);
			Assert.Equal(3, panel.list.list.Count);
			// Each row's first SpriteText, inactive ones included, holds its name. The asserts
			// expect the raw key in the profile's order, so an id c1 shows GUI_CHALLENG_NAME_c1.
			string[] names = Enumerable.Range(0, 3).Select(i => ((Component)panel.list.list.GetItem(i)).GetComponentsInChildren<SpriteText>(true)[0].Text).ToArray();
			Assert.Equal(current.Select(id => "GUI_CHALLENG_NAME_" + id), names);
		}
	}
}
