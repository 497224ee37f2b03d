namespace Carbon.Online.Profile
{
    /// <summary>
    /// A player's avatar image as raw RGBA pixels.
    /// </summary>
    public interface IPlayerAvatar
    {
        int Width { get; }
        int Height { get; }
        byte[] RawData { get; }
        string AssetDescriptor { get; }
    }

    /// <summary>
    /// A player's public profile.
    /// </summary>
    public interface IPlayerProfile
    {
        string Id { get; }
        string DisplayName { get; }
        IPlayerAvatar Avatar { get; }
    }

    /// <summary>
    /// Raised when a player's profile (for example the avatar) changes.
    /// </summary>
    public delegate void OnPlayerProfileChanged(string playerId, IPlayerProfile profile);

    /// <summary>
    /// Gives the local player's profile.
    /// </summary>
    public interface IProfileService
    {
        event OnPlayerProfileChanged OnPlayerProfileChanged;

        IRequest<IPlayerProfile> GetPlayerProfile();
    }
}
