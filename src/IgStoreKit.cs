/// <summary>
/// StoreKit class. Defines the constants containing tags to be used for an In-App purchase. 
/// </summary>
public class IgStoreKit : IgSingletonClassic<IgStoreKit>
{
	/// <summary>
	/// Tags for in-app purchase messages; all three are private and read nowhere in this class.
	/// </summary>
	private static readonly IgLocalizationTag STOREKIT_TITLE_MESSAGE   = IgLocTag.STOREKIT_TITLE_MESSAGE   ; 
	private static readonly IgLocalizationTag STOREKIT_SUCCESS_GEMS    = IgLocTag.STOREKIT_SUCCESS_GEMS    ;
	private static readonly IgLocalizationTag STOREKIT_SUCCESS_COINS   = IgLocTag.STOREKIT_SUCCESS_COINS   ;
}
