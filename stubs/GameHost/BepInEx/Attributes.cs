// Stand-in for BepInEx's plug-in attributes: the metadata, dependencies and incompatibilities the Chainloader reads.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var version) ? version : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        // A dependency with a minimum version is a hard one.
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = System.Version.TryParse(MinimumDependencyVersion, out var version) ? version : null;
        }

        internal string DependencyGUID { get; }
        internal DependencyFlags Flags { get; }
        internal Version MinimumVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID)
        {
            this.IncompatibilityGUID = IncompatibilityGUID;
        }

        internal string IncompatibilityGUID { get; }
    }
}
