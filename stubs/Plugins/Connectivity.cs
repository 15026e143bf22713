// Stand-in for Xam.Plugin.Connectivity (not served here): the device's network state, connected
// unless a test or the host says otherwise.
namespace Plugin.Connectivity
{
    public class Connectivity
    {
        public bool IsConnected { get; set; } = true;
    }

    public static class CrossConnectivity
    {
        public static Connectivity Current { get; } = new Connectivity();
    }
}
