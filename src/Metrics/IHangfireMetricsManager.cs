/*
 * Contract exposing a single parameterless Initialize method.
 */
namespace Weltetor.Wildcat.BackgroundWorker.Metrics;

public interface IHangfireMetricsManager
{
    void Initialize();
}
