namespace Weltetor.Wildcat.Domain.Abstractions.Metrics
{
    /// <summary>
    /// Declares labelled metrics once and hands them out by name.
    /// </summary>
    public interface IMetricsManager
    {
        void InitializeGauge(string name, string help, params string[] labelNames);

        void InitializeCounter(string name, string help, params string[] labelNames);

        /// <summary>
        /// Null when no metric of that name was declared.
        /// </summary>
        object? GetMetric(string name);
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Metrics.Gauges
{
    public interface IGauge
    {
        void Set(double value, params string[] labelValues);

        void Increase(double value, params string[] labelValues);

        void Decrease(double value, params string[] labelValues);
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Metrics.Counters
{
    public interface ICounter
    {
        void Increase(double value, params string[] labelValues);
    }
}
