/*
 * Loads scripted dialogs from a JSON resource once, in the singleton's constructor, and builds
 * randomized conversations from them according to who can speak. Talker state lives in talkers,
 * which UpdateTalkers or UpdateTalkersForGame fills. A talker's basePriority comes from the static
 * prior weights, and the loaded file overwrites those weights. NovellDialog groups nodes by
 * position; for each position FindNodeVariants chooses and weights the lines that may be spoken,
 * and MakeVariantDialog draws one of them. Phrase conditions are registered separately and checked
 * through IsPhraseAvailable.
 */
#define ENABLE_LOG
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class IgNovell: IgSingletonClassic<IgNovell> {
	// Properties
	public TalkerInfo[] talkers { get; private set; }

	/// <summary>
	/// Filled once by LoadDialogsFromFile in file order; FindDialog and LocalizationTags read it.
	/// </summary>
	NovellDialog[] alldialogs;
	/// <summary>
	/// Keyed by the upper-cased localization tag, so lookups ignore case; a phrase with no entry
	/// counts as available.
	/// </summary>
	readonly Dictionary<string, Func<bool>> phraseConditions = new Dictionary<string, Func<bool>>();

	/// <summary>
	/// Dialogs load before phrase conditions are built; talkers is not set here and stays null
	/// until one of the Update methods runs.
	/// </summary>
	public IgNovell() {
		LoadDialogsFromFile();
		BuildPhraseAvailability();
	}

	// Методы разбора текстов для говорящих

	public bool isCharacterTalker(string talker) {
		// Unknown talkers count as non-characters, and FindNodeVariants prefers non-character
		// lines over character lines.
		int index = Array.FindIndex (talkers, (TalkerInfo obj) => obj.id == talker);
		if (index == -1) {
			return false;
		}
		return talkers [index].character;
	}

	public int basePriority(string talker) {
		// An unknown talker gets priority 1.
		int index = Array.FindIndex (talkers, (TalkerInfo obj) => obj.id == talker);
		if (index == -1) {
			return 1;
		}
		return talkers [index].basePriority;
	}

	/// <summary>
	/// Stores a copy sorted by descending basePriority, because the negated difference reverses the
	/// usual ascending comparer; for example weights 50, 5, 100 become 100, 50, 5.
	/// </summary>
	public void UpdateTalkers(TalkerInfo[] _talkers) {
		talkers = IgUtils.ArrayClone (_talkers);
		Array.Sort (talkers, (TalkerInfo x, TalkerInfo y) => -(x.basePriority - y.basePriority));
	}

	/// <summary>
	/// Rebuilds talkers from scratch: one character talker for each stat whose id is an ally, then
	/// one non-character talker for each entry of otherTalkers. Unlike UpdateTalkers, the result is
	/// not sorted.
	/// </summary>
	public void UpdateTalkersForGame() {
		List<TalkerInfo> temptalkers = new List<TalkerInfo> ();
		IgDatabase.Stat[] stats = IgDatabase.instance.Stats ();
		for (int i = 0; i < stats.Length; i++) {
			if (IgDatabase.IsUnitAlly(stats[i].id)) {
				temptalkers.Add (CreateGameTalker(stats[i].id, true));
			} 
		}
		var mercTalkers = otherTalkers;
		if (mercTalkers == null || mercTalkers.Length == 0) {
			talkers = temptalkers.ToArray ();
			return;
		}
		for (int i = 0; i < mercTalkers.Length; i++) {
			temptalkers.Add (CreateGameTalker(mercTalkers[i], false));
		}
		talkers = temptalkers.ToArray ();
	}

	/// <summary>
	/// Non-ally talkers keep only their id with character false, so their basePriority is 100.
	/// Allies get dead and inteam only while a combat with a player team exists; otherwise both
	/// stay false and basePriority depends on wasbuy alone.
	/// </summary>
	public TalkerInfo CreateGameTalker(string id, bool ally) {
		TalkerInfo curTalker = new TalkerInfo();
		curTalker.id = id;
		if (ally) {// мы можем приблизительно узнать в каком состоянии пребывает сейчас данный персонаж
			curTalker.character = true;
			curTalker.id = id;			
			IgUnit currCharacter = null;
			if (IgCombat.isInstantiated && IgCombat.instance.playerTeam != null) {
				// Matches by statId; if no unit matches, dead and inteam below both come out
				// false.
				currCharacter = Array.Find (IgCombat.instance.playerTeam, (IgUnit obj) => obj.statId == id);
			}
			if (IgCombat.isInstantiated && IgCombat.instance.playerTeam != null) {
				curTalker.dead = currCharacter != null && currCharacter.dead;
			}
			curTalker.wasbuy = IgPlayerProfile.instance.UnitWasBuy(id);
			if (IgCombat.isInstantiated && IgCombat.instance.playerTeam != null) {
				curTalker.inteam = currCharacter != null;
			}
		} else {
			curTalker.character = false;
		}
		return curTalker;
	}

	/// <summary>
	/// Returns null when no dialog has this id.
	/// </summary>
	public NovellDialog FindDialog(string id) {
		return Array.Find (alldialogs, (obj) => obj.id == id);
	}

	/// <summary>
	/// Expects a JSON object holding a dialogs array, where each dialog has an id and a nodes array
	/// read into NovellNode objects by IgDatabase.ReadObjectFields, plus a priors array of four
	/// numeric strings.
	/// </summary>
	void LoadDialogsFromFile() {
		TextAsset textAsset = Resources.Load (srcFile) as TextAsset;
		Hashtable dialogs = MiniJSON.jsonDecode(textAsset.text) as Hashtable;
		ArrayList dialogsObj = dialogs["dialogs"] as ArrayList;
		alldialogs = new NovellDialog[dialogsObj.Count];
		for (int i = 0; i < dialogsObj.Count; i++) {
			Hashtable curDialog = dialogsObj[i] as Hashtable;
			ArrayList nodesObj = curDialog["nodes"] as ArrayList;
			NovellNode[] curDialogNodes = new NovellNode[nodesObj.Count];
			for (int k = 0; k < curDialogNodes.Length; k++) {
				curDialogNodes[k] = new NovellNode();
				IgDatabase.ReadObjectFields(curDialogNodes[k], nodesObj[k] as Hashtable);
			}
			alldialogs [i] = new NovellDialog (curDialog["id"] as string, curDialogNodes);
		}
		// The four priors replace the static weights in the order priorLT, priorBNT, priorNB,
		// priorDT, so every TalkerInfo uses them from then on.
		ArrayList priorities = dialogs["priors"] as ArrayList;
		priorLT = IgUtils.ParseInt(priorities[0] as string);
		priorBNT = IgUtils.ParseInt(priorities[1] as string);
		priorNB = IgUtils.ParseInt(priorities[2] as string);
		priorDT = IgUtils.ParseInt(priorities[3] as string);
	}

	/// <summary>
	/// True for a character talker that is dead in the team, was never bought, or is not in the
	/// team; DialogNode sets ration with the same test. Non-characters and unknown ids give false.
	/// </summary>
	public bool CheckTalkerRadio(string _id) {
		if (talkers == null) {
			return false;
		}
		TalkerInfo info = Array.Find(talkers, obj => obj.id == _id);
		if (info == null) {
			return false;
		}
		return info.character && (info.inteam && info.dead || !info.wasbuy || !info.inteam) ? true : false;
	}

	/// <summary>
	/// Clearing first stops a rebuild from stacking new conditions on old ones. A tag registered
	/// twice is combined with AND, so that phrase needs both characters installed.
	/// </summary>
	void BuildPhraseAvailability() {
		phraseConditions.Clear();

		Func<bool> haveScottCharacter = () => IgPlayerProfile.i.IsCharacterInstalled("CHA_Scout_2");
		Func<bool> haveMachineGunCharacter = () => IgPlayerProfile.i.IsCharacterInstalled("CHA_Machinegun_2");

		AddPhraseCondition(IgLocTag.DLG_MEX_MISSION_4_A_3, haveScottCharacter);
		AddPhraseCondition(IgLocTag.DLG_KNDR_MISSION_1_B_ROSE, haveScottCharacter);
		AddPhraseCondition(IgLocTag.DLG_MEX_MISSION_4_B_1, haveScottCharacter);
		AddPhraseCondition(IgLocTag.DLG_KNDR_MISSION_1_B_ROSE, haveMachineGunCharacter);
	}

	/// <summary>
	/// Upper-casing makes registration and lookup agree on keys. The new lambda captures the
	/// earlier condition, so registering A and then B stores A() &amp;&amp; B().
	/// </summary>
	void AddPhraseCondition(IgLocalizationTag phrase, Func<bool> condition) {
		Func<bool> currCondition;
		string phraseTagUp = phrase.tag.ToUpper();

		if (phraseConditions.TryGetValue(phraseTagUp, out currCondition)) {
			phraseConditions.Remove(phraseTagUp);
			phraseConditions[phraseTagUp] = () => currCondition() && condition();
		} else {
			phraseConditions[phraseTagUp] = condition;
		}
	}

	/// <summary>
	/// A phrase with no registered condition is always available; otherwise its condition is
	/// evaluated fresh on every call.
	/// </summary>
	public bool IsPhraseAvailable(IgLocalizationTag phrase) {
		Func<bool> condition;
		return !phraseConditions.TryGetValue(phrase.tag.ToUpper(), out condition) || condition();
	}

	// IgLocalizationTagsSource
	public IEnumerator LocalizationTags(IgLocalizationFieldInfo field) {
		foreach (var dialog in alldialogs) {
			foreach (NovellNode node in dialog.GetNodes()) {
				yield return new IgLocalizationTagInfo (new IgLocalizationTag (node.tag), field.mode, field.component);
			}
		}
	}
	
	public class TalkerInfo {
		public string id;
		public bool character;
		public bool inteam;// nextmission only
		public bool wasbuy;// nextmission only
		public bool dead;

		/// <summary>
		/// Read on every call, so it follows the current static priors. Checks run in order and the
		/// first match wins: a live team member gets priorLT before the bought test is reached, and
		/// a character outside the team gets priorBNT if bought and priorNB if not.
		/// </summary>
		public int basePriority {
			get {
				if (!character) {
					return 100;
				}
				if (inteam && !dead) {
					return priorLT;
				}
				if (!inteam && wasbuy) {
					return priorBNT;
				}
				if (!wasbuy) {
					return priorNB;
				}
				if (inteam && dead) {
					return priorDT;
				}
				return 1;
			}
		}
	}

	/// <summary>
	/// One line as read from JSON; node is its position, and NovellNodes that share a node value
	/// are alternatives for that position.
	/// </summary>
	public class NovellNode {
		public int node;
		public string tag;
		public string talker;
	}

	/// <summary>
	/// A line chosen for a built dialog; chance is a weight used only while picking among
	/// alternatives.
	/// </summary>
	public class DialogNode {
		public string talker;
		public bool ration;
		public string tag;
		public int chance;

		public DialogNode() {
			//empty
		}
		public DialogNode (NovellNode par) {
			tag = par.tag;
			talker = par.talker;
			TalkerInfo info = Array.Find(IgNovell.instance.talkers, obj => obj.id == talker);
			// A talker missing from talkers gets no ration; UpdateTalkers or
			// UpdateTalkersForGame must run before a dialog is built.
			ration = info != null && info.character && (info.inteam && info.dead || !info.wasbuy || !info.inteam) ? true : false;
		}
	}
	
	/// <summary>
	/// Holds the nodes sorted by position; length is one past the highest position, so gaps in the
	/// numbering still count as positions.
	/// </summary>
	public class NovellDialog {
		NovellNode[] nodes;
		int length;
		public string id;
		
		public NovellDialog(string _id, NovellNode[] _nodes) {
			id = _id;
			nodes = _nodes;
			// Sorts the passed array in place; FindNodeVariants relies on this order to stop at
			// the first higher position.
			Array.Sort (nodes, (NovellNode x, NovellNode y) => x.node - y.node);
			// For example, positions 0, 0, 1, 3 give length 4.
			length = nodes[nodes.Length-1].node+1;
		}

		/// <summary>
		/// Builds a whole dialog starting at position 0 with no earlier lines.
		/// </summary>
		public DialogNode[] MakeRandomDialog() {
			return MakeVariantDialog (null, 0);
		}
		
		public NovellNode[] GetNodes() {
			return nodes;
		}
		
		/// <summary>
		/// Starts from a copy of parent resized to length and fills every position from nodeVariant
		/// on. A position with no available line shrinks the result by one and shifts later lines
		/// down, so no gaps remain; deleteme counts these positions and is logged at the end.
		/// </summary>
		DialogNode[] MakeVariantDialog(DialogNode[] parent, int nodeVariant) {
			DialogNode[] dialog = IgUtils.ArrayClone (parent);
			Array.Resize <DialogNode> (ref dialog, length);
			int deleteme = 0;
			for (int idnode = nodeVariant; idnode < length; idnode++) {
				// The partly built dialog is passed along so FindNodeVariants can see the previous
				// speaker.
				DialogNode[] variantsNode = FindNodeVariants(dialog, idnode);
				if (variantsNode == null || variantsNode.Length == 0) {
					deleteme++;
					Array.Resize <DialogNode> (ref dialog, length-deleteme);
					continue;
				}
				if (variantsNode.Length == 1) {
					dialog [idnode-deleteme] = variantsNode [0];
					continue;
				}
				// Weighted pick: draw a number in [0, total) and take the first variant whose
				// running sum reaches it. For chances 50 and 25 the total is 75; a draw of 60
				// fails at 50, reaches 75 and picks the second.
				int valueMax = 0;
				for (int i = 0; i < variantsNode.Length; i++) {
					valueMax += variantsNode[i].chance;
				}
				int chance = UnityEngine.Random.Range(0, valueMax);
				valueMax = 0;
				for (int i = 0; i < variantsNode.Length; i++) {
					valueMax += variantsNode[i].chance;
					if (valueMax >= chance) {
						dialog [idnode-deleteme] = variantsNode [i];
						break;
					}
				}
			}
			if (deleteme > 0) {
				Debug.LogError("Fing " + deleteme.ToString() + " errors in dialog : " + id);
			}
			return dialog;
		}
		
		/// <summary>
		/// Collects the available lines at this position, then narrows them: lines by the previous
		/// speaker are dropped, non-character lines win over character lines, and character lines
		/// are weighted by talker priority. A single survivor gets chance 100, and no available
		/// lines gives null.
		/// </summary>
		public DialogNode[] FindNodeVariants(DialogNode[] dialog, int node) {
			List<NovellNode> list = new List<NovellNode> ();
            // Because nodes is sorted by position, the scan skips lower positions and stops at the
            // first higher one.
            for (int i = 0; i < nodes.Length; i++) {
				if (nodes[i].node < node) {
					continue;
				}
				if (nodes[i].node == node && IsNodeAvaliable (nodes[i])) {
					list.Add(nodes[i]);
				}
				if (nodes[i].node > node) {
					break;
				}
			}

			if (list.Count == 0) {
				Debug.LogWarning("Not find nodes by number " + node.ToString() + " in dialog " + id);
				return null;
			}
			if (list.Count == 1) {
				DialogNode[] res = new DialogNode[1];
				res[0] = new DialogNode(list[0]);
				res[0].chance = 100;
				return res;
			}
			// remove old
			if (node > 0) {
				// The last non-null entry is the line placed just before, because
				// MakeVariantDialog keeps its lines packed from the start.
				DialogNode prev = Array.FindLast(dialog, obj => obj != null);
				list.RemoveAll(obj => prev != null && obj.talker == prev.talker);
			}
            if (list.Count == 1) {
				DialogNode[] res = new DialogNode[1];
				res[0] = new DialogNode(list[0]);
				res[0].chance = 100;
				return res;
			}
			// remove is not personage
			if (list.Find(obj => !IgNovell.instance.isCharacterTalker(obj.talker)) != null) {
				// if not characters
				list.RemoveAll(obj => IgNovell.instance.isCharacterTalker(obj.talker));
			}else {
				// if characters
				DialogNode[] tempnodes = new DialogNode[list.Count];
				// Each character line starts at its talker's basePriority, and lines in the same
				// priority group then split that value; for example, two lines at priorLT 50 get
				// 25 each, so each group keeps its total weight.
				int sumprior = 0;
				int LiveTeam = 0;
				int BuyNotTeam = 0;
				int NoBuy = 0;
				int DeadTeam = 0;
				for (int i = 0; i < tempnodes.Length; i++) {
					tempnodes[i] = new DialogNode(list[i]);
					tempnodes[i].chance = IgNovell.instance.basePriority(tempnodes[i].talker);
					if (tempnodes[i].chance == priorLT) {
						LiveTeam++;
					} else if (tempnodes[i].chance == priorBNT) {
						BuyNotTeam++;
					} else if (tempnodes[i].chance == priorNB) {
						NoBuy++;
					} else if (tempnodes[i].chance == priorDT) {
						DeadTeam++;
					}
				}
				for (int i = 0; i < tempnodes.Length; i++) {
					if (tempnodes[i].chance == priorLT) {
						tempnodes[i].chance /= LiveTeam;
					} else if (tempnodes[i].chance == priorBNT) {
						tempnodes[i].chance /= BuyNotTeam;
					} else if (tempnodes[i].chance == priorNB) {
						tempnodes[i].chance /= NoBuy;
					} else if (tempnodes[i].chance == priorDT) {
						tempnodes[i].chance /= DeadTeam;
					}
				}
				return tempnodes;
			}
			// Surviving lines share 100 equally with integer division; three lines get 33 each.
			DialogNode[] result = new DialogNode[list.Count];
			for (int i = 0; i < result.Length; i++) {
				result[i] = new DialogNode(list[i]);
				result[i].chance = 100/list.Count;
			}
			return result;
		}
		
		/// <summary>
		/// A line is offered only when IgPlayerProfile reports its talker as installed.
		/// </summary>
		bool IsNodeAvaliable(NovellNode node) {
			if (node == null) {
				return false;
			}
			return IgPlayerProfile.i.IsCharacterInstalled(node.talker);
		}
	}
	
	
	/// <summary>
	/// Resources path of the JSON read by LoadDialogsFromFile.
	/// </summary>
	public static readonly string srcFile = "Data/Novell";
	public static readonly string defaultTalker = "Radiocharacter";
	/// <summary>
	/// Non-ally talkers added by UpdateTalkersForGame, each with character false.
	/// </summary>
	public static readonly string[] otherTalkers = new string[] {
		"ENM_BanditFat","ENM_BanditHood","ENM_Desperado","Radiocharacter","Loudhailer","ENM_Moro","ENM_Aden",
	};
	// prior zero - ignor
	public static int priorLT = 50;// live team
	/// <summary>
	/// Like priorLT above, these weights are defaults that LoadDialogsFromFile overwrites;
	/// FindNodeVariants groups character lines by these exact values.
	/// </summary>
	public static int priorBNT = 25;// Buy, but not team
	public static int priorNB = 20;// no bought
	public static int priorDT = 5;// dead team
}
