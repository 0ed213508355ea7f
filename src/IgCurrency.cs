using UnityEngine;

public enum IgCurrency {
    /// <summary>
    /// Money is the default and the currency used for upgrade prices.
    /// </summary>
    Money,
    Gems,
    None,	// no charge
}
