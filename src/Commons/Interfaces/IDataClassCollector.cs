using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// Handed in by the host, which uploads each record that it receives.
    /// </summary>
    public interface IDataClassCollector
    {
        void Collect(DataClass dataClass);
    }
}
