/*
 * Declares the Amazon market variant and the file name of its item list.
 */
using UnityEngine;

public class IgAmazonMarket : IgIMarket {
	public const string itemsListFileName = "amazon.txt";
}
