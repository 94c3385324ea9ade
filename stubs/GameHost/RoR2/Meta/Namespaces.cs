// Stand-in namespace shells: game namespaces that the plug-ins import but take no type from.
// A namespace exists for other assemblies only through a type in it, hence one internal marker each.
namespace RoR2.Animation { internal static class NamespaceShell { } }
namespace RoR2.Artifacts { internal static class NamespaceShell { } }
namespace RoR2.CameraModes { internal static class NamespaceShell { } }
namespace RoR2.CharacterSpeech { internal static class NamespaceShell { } }
namespace RoR2.EntityLogic { internal static class NamespaceShell { } }
namespace RoR2.Hologram { internal static class NamespaceShell { } }
namespace RoR2.HudOverlay { internal static class NamespaceShell { } }
namespace RoR2.Items { internal static class NamespaceShell { } }
namespace RoR2.Mecanim { internal static class NamespaceShell { } }
namespace RoR2.MusicSystem { internal static class NamespaceShell { } }
namespace RoR2.Orbs { internal static class NamespaceShell { } }
namespace RoR2.Stats { internal static class NamespaceShell { } }
namespace RoR2.UI.MainMenu { internal static class NamespaceShell { } }
namespace RoR2.UI.SkinControllers { internal static class NamespaceShell { } }
namespace Assets.RoR2.Scripts.Platform { internal static class NamespaceShell { } }
namespace AsyncManagement { internal static class NamespaceShell { } }
// A plug-in names RoR2.Networking.NetworkManager only in an unused alias; as a type it would make NetworkManager
// ambiguous in files importing both RoR2.Networking and UnityEngine.Networking, so it stays a namespace.
namespace RoR2.Networking.NetworkManager { internal static class NamespaceShell { } }
