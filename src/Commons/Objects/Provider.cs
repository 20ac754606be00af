using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// The host creates each provider and calls CollectNewDataClasses.
    /// </summary>
    public abstract class Provider
    {
        public abstract string Name { get; }

        public abstract Type DataClassType { get; }

        public abstract WindowsEventCodes DefaultErrorCode { get; }

        public abstract void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector);

        protected void LogWindowsEventWarning(string message, WindowsEventCodes code)
        {
            EventLog.WriteEntry(Name, message, EventLogEntryType.Warning, (int)code);
        }

        protected void LogWindowsEventInformation(string message, WindowsEventCodes code)
        {
            EventLog.WriteEntry(Name, message, EventLogEntryType.Information, (int)code);
        }

        /// <summary>
        /// Hands on each current record that no previous one Equals, then each previous record
        /// whose ID is gone, marked "removed", and keeps the current records for the next run.
        /// </summary>
        protected void MergeAndCollectDataclasses<T>(List<T> currentDataclasses, ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector) where T : DataClass, IDetectable
        {
            List<T> previousDataclasses = providerStateFile.Read<T>();
            foreach (T current in currentDataclasses.Where(c => !previousDataclasses.Any(p => p.Equals(c))))
            {
                dataClassCollector.Collect(current);
            }
            foreach (T previous in previousDataclasses.Where(p => !currentDataclasses.Any(c => c.ID == p.ID)))
            {
                previous.Detected = "removed";
                previous.DateTime = DateTime.Now;
                dataClassCollector.Collect(previous);
            }
            providerStateFile.Write(currentDataclasses);
        }
    }
}
