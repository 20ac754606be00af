namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// A record that the merge matches by ID, and marks "removed" once it is no longer detected.
    /// </summary>
    public interface IDetectable
    {
        string ID { get; }

        string Detected { get; set; }
    }
}
