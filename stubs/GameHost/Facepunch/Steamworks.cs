// Stand-in for the Facepunch Steamworks client: Steam is absent, so there is no client instance.
namespace Facepunch.Steamworks
{
    public partial class Client
    {
        public static Client Instance => null;

        public bool IsValid => false;
    }
}

namespace Steamworks { internal static class NamespaceShell { } }
