using Carbon.Online;

using Example;

using Xunit;

namespace Tests
{
    public class ProviderTests
    {
        [Fact]
        public void ProviderStartsAndGetsTheLocalProfile()
        {
            TestWorld.Reset();
            var host = new Host();
            Assert.True(host.Provider.Ready);

            var request = host.Provider.Profiles.GetPlayerProfile();
            request.Execute();
            Assert.True(host.PumpUntil(() => request.IsComplete()));

            Assert.Equal(RequestStatus.Success, request.Status);
            Assert.Equal("Ada", request.Result.DisplayName);
            host.Provider.Shutdown();
        }
    }
}
