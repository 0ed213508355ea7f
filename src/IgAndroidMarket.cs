/*
 * Declares the Android market variant and the file name of its item list.
 */
using UnityEngine;

public class IgAndroidMarket : IgIMarket {
	public const string itemsListFileName = "google.txt";
}
