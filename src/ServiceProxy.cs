/*
 * Pairs a service name with the SteamRunner it uses; both are fixed at construction.
 */
namespace Systems.Online.Steam
{
	internal class ServiceProxy
	{
		public string Name { get; private set; }
		public SteamRunner Runner { get; private set; }

		public ServiceProxy(SteamRunner runner, string name)
		{
			this.Name = name;
			this.Runner = runner;
		}
	}
}
