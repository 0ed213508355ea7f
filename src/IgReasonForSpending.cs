using UnityEngine;

/// <summary>
/// Tags each spend, used to label the transaction. Comments mark which currency is used.
/// </summary>
public enum IgReasonForSpending {
    None,
    UpgradeUnit,          // цена в сером
    UncapUnit,            // цена в сером
    PurchaseItem,         // цена в основной
    PurchaseAmmunition,   // цена в основной
    PurchaseUnit,         // цена в основной
    TransferItem,         // инвентарь
    OpenChest,            // цена в основной
    RessurectUnit,        // цена в основной
    /// <summary>
    /// The last three reasons have no currency note.
    /// </summary>
    BuyMissionPack,
    UnlockMissionPack,
    Exchange,
}
