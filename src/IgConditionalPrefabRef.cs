/*
 * Creates the referenced prefab only if some whitespace-separated token in Condition names a build
 * define (upper-cased) from IgApp.buildDefines, or if a token prefixed with "!" names an absent
 * define. Otherwise CreateInstance returns null.
 */
using UnityEngine;

[AddComponentMenu("IG/Conditional Prefab Reference")]
public class IgConditionalPrefabRef : IgPrefabRef
{
	public string Condition;

	protected override GameObject CreateInstance()
	{
		bool enable = false;

		string[] definedConditions = Condition.Split(new[]{' ', '\t', '\n', '\r'}, System.StringSplitOptions.RemoveEmptyEntries);
		foreach (string dd in definedConditions) {
			string d = dd.Trim();
			if (d.IsBlank())
				continue;

			bool inv = false;
			if (d[0] == '!') {
				inv = true;
				d = d.Substring(1).Trim();
			}

			if (d.IsBlank())
				continue;

			d = d.ToUpper();
			bool defined = System.Array.IndexOf(IgApp.buildDefines, d) != -1;

			if (!inv && defined || inv && !defined) {
				enable = true;
				break;
			}
		}

		if (enable)
			return base.CreateInstance();
		return null;
	}
}
