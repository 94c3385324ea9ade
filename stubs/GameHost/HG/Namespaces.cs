// Stand-in namespace shells: the game's helper-library namespaces that the plug-ins import but take no type from.
// A namespace exists for other assemblies only through a type in it, hence one internal marker each.
namespace HG { internal static class NamespaceShell { } }
namespace HG.AssetLoading { internal static class NamespaceShell { } }
namespace HG.BlendableTypes { internal static class NamespaceShell { } }
namespace HG.Reflection { internal static class NamespaceShell { } }
