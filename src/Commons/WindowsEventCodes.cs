/*
 * Event IDs cast to int for the provider's event log entries; the tests find entries by these
 * numbers, such as 7161.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    public enum WindowsEventCodes
    {
        MemoryPhysical = 7160,
        MemoryPhysicalWmiException = 7161,
        MemoryPhysicalParseException = 7162,
        MemoryPhysicalBankLabelWmiException = 7163,
        MemoryPhysicalBankLabelSmBiosFallback = 7164,
        MemoryPhysicalInvalidSerialNumber = 7165,
        MemoryPhysicalBankLabelNotFound = 7166
    }
}
