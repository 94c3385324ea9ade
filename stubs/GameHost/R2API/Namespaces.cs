// Stand-in namespace shells: R2API namespaces that the plug-ins import but take no type from.
// A namespace exists for other assemblies only through a type in it, hence one internal marker each.
namespace R2API.ContentManagement { internal static partial class NamespaceShell { } }
namespace R2API.Networking { internal static partial class NamespaceShell { } }
namespace R2API.Networking.Interfaces { internal static partial class NamespaceShell { } }
