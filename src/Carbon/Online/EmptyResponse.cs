namespace Carbon.Online
{
    /// <summary>
    /// Result type of a request that answers with no data.
    /// </summary>
    public class EmptyResponse
    {
    }
}
