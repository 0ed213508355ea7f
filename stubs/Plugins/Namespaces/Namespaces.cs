// Replaces the namespaces of outside libraries that the game's files only name in a `using` and take nothing from.
// A namespace of a referenced assembly exists for `using` only when it holds a type, so each holds one, internal.
namespace IG { internal class Anchor { } }
namespace IG.Core { internal class Anchor { } }
namespace IG.Gfx { internal class Anchor { } }
namespace IG.Utils { internal class Anchor { } }
namespace IG.Wui { internal class Anchor { } }
namespace IG.Debug { internal class Anchor { } }
namespace IG.Pool { internal class Anchor { } }
namespace IG.Resource { internal class Anchor { } }
namespace IG.Conf { internal class Anchor { } }
namespace IG.Content { internal class Anchor { } }
namespace SF { internal class Anchor { } }
namespace Ag { internal class Anchor { } }
namespace Client { internal class Anchor { } }
