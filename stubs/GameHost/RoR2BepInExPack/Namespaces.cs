// Stand-in namespace shells: the game-asset path namespaces that the plug-ins import but take no type from.
// A namespace exists for other assemblies only through a type in it, hence one internal marker each.
namespace RoR2BepInExPack.GameAssetPaths { internal static partial class NamespaceShell { } }
namespace RoR2BepInExPack.GameAssetPaths.Version_1_39_0 { internal static partial class NamespaceShell { } }
