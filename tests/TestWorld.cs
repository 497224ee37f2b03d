using Steamworks;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The stand-in's data for a test: two users who are friends, built in code.
    /// </summary>
    public static class TestWorld
    {
        public static CSteamID Ada;
        public static CSteamID Grace;

        public static void Reset()
        {
            SteamStandIn.Reset();
            Ada = SteamStandIn.AddUser(76561198000000001, "Ada", "GB");
            Grace = SteamStandIn.AddUser(76561198000000002, "Grace", "US");
            SteamStandIn.MakeFriends(Ada, Grace);
        }
    }
}
