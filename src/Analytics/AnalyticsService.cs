/*
 * Exposes the analytics service to callers of IAnalyticsService through a ServiceProxy registered
 * on the shared SteamRunner under the name "analytics".
 */
using Carbon.Core.Pipeline;
using Carbon.Online;
using Carbon.Online.Analytics;
using System.Collections.Generic;

namespace Systems.Online.Steam.Analytics
{
  internal class AnalyticsService : ServiceProxy, IAnalyticsService
  {
    public AnalyticsService(SteamRunner runner)
      : base(runner, "analytics")
    { }

    public IRequest<EmptyResponse> PublishMetrics(IEnumerable<IMetric> metrics)
    {
      return new UnimplementedTask<EmptyResponse>();
    }
  }
}
