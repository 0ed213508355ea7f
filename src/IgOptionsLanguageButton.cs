/*
 * Cycles the interface language. Each click switches IgLocalization to the next entry in
 * availableLanguages, wrapping to the first, and Start, OnEnable and each click set the button
 * state to the current language id in lower case.
 */
using UnityEngine;
using System.Collections.Generic;

public class IgOptionsLanguageButton : MonoBehaviour
{

	IgGUIInputHelper button;

	bool wasStarted = false;

	List<IgLocalization.LangDesc> languages;

	void Start ()
	{
		if (wasStarted)
			return;

		wasStarted = true;

		button = GetComponentsInChildren<IgGUIInputHelper> (true) [0];
		button.Clicked += ChangeLanguage;

		languages = IgLocalization.i.availableLanguages;


		button.State = IgLocalization.i.currentLanguage.ToLower ();
	}

	void OnEnable ()
	{
		if (!wasStarted)
						Start ();
		button.State = IgLocalization.i.currentLanguage.ToLower ();

	}

	void ChangeLanguage ()
	{
		// The current language is matched case-insensitively. If none matches, current stays 0 and
		// the switch goes to the second entry; with a single language, (0 + 1) % 1 keeps index 0.
		int current = 0;
		for (int i = 0; i < languages.Count; i++) {
			if (languages [i].id.ToLower () == IgLocalization.i.currentLanguage.ToLower ()) {
				current = i;
				break;		
			}
		}
		current = (current + 1) % languages.Count;

		IgLocalization.i.SwitchLanguage (languages [current].id);

		button.State = IgLocalization.i.currentLanguage.ToLower ();

	}

}
