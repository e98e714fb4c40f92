// Stand-in for UnityEngine.Networking (UNet, not available here): one machine that is both server and client.
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; } = true;
        public static void Spawn(GameObject obj) { }
    }

    public class NetworkIdentity : Behaviour { }
}
