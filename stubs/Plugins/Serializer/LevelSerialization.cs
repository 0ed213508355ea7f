// Replaces the save-game serializer's namespace LevelSerialization, which the game only names in a `using`;
// a namespace of a referenced assembly exists for `using` only when it holds a type.
namespace LevelSerialization { internal class Anchor { } }
