namespace Carbon.Core
{
    /// <summary>
    /// Something the host updates once per frame.
    /// </summary>
    public interface IPresUpdate
    {
        void Update();
    }
}
