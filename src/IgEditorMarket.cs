/// <summary>
/// Declares the editor market variant and the file name of its item list.
/// </summary>
public class IgEditorMarket : IgIMarket {
	public const string itemsListFileName = "editor.txt";
}
