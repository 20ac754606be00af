/*
 * Base of every record: a version string, and a time stamp that the merge resets on removal.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public abstract class DataClass
    {
        public abstract string ClassVersion { get; }

        public abstract DateTime DateTime { get; set; }
    }
}
