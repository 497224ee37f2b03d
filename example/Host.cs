using System;
using System.Diagnostics;
using System.Threading;

using Carbon.Attributes;
using Carbon.Core.Pipeline;
using Carbon.Core.Services;

using Systems.Online.Steam;

namespace Example
{
    /// <summary>
    /// The host's part: creates the provider, binds the services the game hands in, and pumps
    /// both updates every frame.
    /// </summary>
    public class Host
    {
        public readonly SteamServiceProvider Provider;
        public readonly HostAttributeDatabase Attributes;
        public readonly HostLevelMetadataService Levels;
        public readonly HostFeatureServiceFacade Features;

        public Host(int rating = 1200)
        {
            Provider = new SteamServiceProvider();
            Attributes = HostGameData.CreateAttributes();
            Levels = HostGameData.CreateLevels(Attributes);
            Features = HostGameData.CreateFeatures(rating);
            ((IUse<IAttributeDatabase>)Provider).Bind(Attributes);
            ((IUse<ILevelMetadataService>)Provider).Bind(Levels);
            ((IUse<Game.Common.IFeatureServiceFacade>)Provider).Bind(Features);
        }

        /// <summary>
        /// One frame: the network pump (Steam tasks and callbacks), then the provider's update.
        /// </summary>
        public void Frame()
        {
            Provider.Networking.Update();
            Provider.Update();
        }

        /// <summary>
        /// Runs frames until done() holds or the time is up; returns done().
        /// </summary>
        public bool PumpUntil(Func<bool> done, double seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                    return false;
                Frame();
                Thread.Sleep(5);
            }
            return true;
        }
    }
}
