// Stand-in namespace shells: engine namespaces that the plug-ins import but take no type from.
// A namespace exists for other assemblies only through a type in it, hence one internal marker each.
namespace UnityEngine.AI { internal static class NamespaceShell { } }
namespace UnityEngine.Audio { internal static class NamespaceShell { } }
namespace UnityEngine.EventSystems { internal static class NamespaceShell { } }
namespace UnityEngine.Playables { internal static class NamespaceShell { } }
namespace UnityEngine.XR { internal static class NamespaceShell { } }
