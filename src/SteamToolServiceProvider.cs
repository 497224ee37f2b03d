/*
 * Sets up Steam for tool use: it builds config from SteamServiceProvider's app ID with an empty
 * key and secret, starts a runner and hands it to a UGC service. Each Update runs the runner's
 * network step, then result handling, then the UGC update; Shutdown stops the runner before UGC.
 */
namespace Systems.Online.Steam
{
	using Carbon.Core;
	using Carbon.Online.Tool;
	using Steamworks;

	using Steam.UGC;

	public class SteamToolServiceProvider : IOnlineToolServices, IPresUpdate
	{
		private readonly SteamRunner mRunner;
		private readonly ConfigSettings mConfig = null;
		private readonly UGCService mUGC = null;
		internal ConfigSettings Confg => mConfig;
		internal SteamRunner Runner => mRunner;

		public Carbon.Online.UGC.IUGCService UGC => mUGC;

		public string Name => "Steam Online Tool Services";

		public SteamToolServiceProvider()
		{
			mConfig = new ConfigSettings()
			{
				AppId = new AppId_t((uint)SteamServiceProvider.sSteamAppID.Value),
				AppKey = string.Empty,
				AppSecret = string.Empty,
			};

			mRunner = new SteamRunner(mConfig);
			mRunner.Start();
			mUGC = new UGCService(mRunner);
		}
		public void Shutdown()
		{
			mRunner.Stop();
			mUGC.Stop();
		}


		public void Update()
		{
			mRunner.UpdateNetwork();
			mRunner.Update();

            mUGC.Update();
        }
    }
}
