// Stand-in namespace shells: hook namespaces that the plug-ins import but take no type from.
// A namespace exists for other assemblies only through a type in it, hence one internal marker each.
namespace On.RoR2.UI { internal static partial class NamespaceShell { } }
namespace On.RoR2.Artifacts { internal static partial class NamespaceShell { } }
