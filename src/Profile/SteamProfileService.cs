/*
 * Serves the local player's profile. Each GetPlayerProfile call starts a new
 * SteamPlayerProfileTask, whose success callback caches the profile as LocalProfile.
 * ProfileAvatarChanged just raises OnPlayerProfileChanged, which starts with an empty handler so
 * raising it needs no null check.
 */
using Carbon.Online.Profile;
using Systems.Online.Steam.Profile.Tasks;

namespace Systems.Online.Steam.Profile
{
    class SteamProfileService : ServiceProxy, IProfileService
    {
        private SteamPlayerProfile mLocalProfile;
        internal SteamPlayerProfile LocalProfile { get { return mLocalProfile; } }

        public event OnPlayerProfileChanged OnPlayerProfileChanged = (id, profile) => { };

        public SteamProfileService(SteamRunner proxy) : base(proxy, "profiles") { }

        public void Stop() { }

        public Carbon.Online.IRequest<IPlayerProfile> GetPlayerProfile()
        {
            return new SteamPlayerProfileTask(Runner, OnProfileRetrieved);
        }

        internal void ProfileAvatarChanged(string playerId, IPlayerProfile profile)
        {
            OnPlayerProfileChanged(playerId, profile);
        }

        private void OnProfileRetrieved(SteamPlayerProfile profile)
        {
            mLocalProfile = profile;
        }
    }
}
