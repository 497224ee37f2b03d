using System.Collections.Generic;

namespace Carbon.Online.Analytics
{
    /// <summary>
    /// A metric the game publishes.
    /// </summary>
    public interface IMetric
    {
    }

    /// <summary>
    /// Publishes game metrics to the platform.
    /// </summary>
    public interface IAnalyticsService
    {
        IRequest<EmptyResponse> PublishMetrics(IEnumerable<IMetric> metrics);
    }
}
