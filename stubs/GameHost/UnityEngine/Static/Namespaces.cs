// Stand-in namespace shells: engine namespaces that the plug-ins import but take no type from.
namespace UnityEngine.AI { }
namespace UnityEngine.Audio { }
namespace UnityEngine.EventSystems { }
namespace UnityEngine.Playables { }
namespace UnityEngine.XR { }
