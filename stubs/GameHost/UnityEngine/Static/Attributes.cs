// Stand-in for UnityEngine's script attributes: markers the host reads by reflection; nothing is serialized by an editor.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute
    {
    }

    // A component type that a component needs on its object; nothing adds it here.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent) { this.requiredComponent = requiredComponent; }

        public Type requiredComponent;
    }

    // Lower orders run their messages earlier in a frame than higher ones.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }

        public int order { get; }
    }
}
