// Stand-in for the Unity engine's networking (UNet): the server flag and network identities.
namespace UnityEngine.Networking
{
    public static partial class NetworkServer
    {
        // Settable by the host; the stand-in game always runs as the server unless told otherwise.
        public static bool active = true;
        public static void Spawn(GameObject obj) { }
    }

    public partial class NetworkIdentity : MonoBehaviour { }
}
