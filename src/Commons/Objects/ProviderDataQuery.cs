using System;
using System.Collections.Generic;
using System.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Runs the WQL query when made, so a query that cannot be opened throws in the constructor,
    /// and then reads one row at a time.
    /// </summary>
    public class ProviderDataQuery
    {
        private readonly List<ManagementBaseObject> rows = new List<ManagementBaseObject>();
        private int index = -1;

        public ProviderDataQuery(string wql)
        {
            foreach (ManagementBaseObject row in new ManagementObjectSearcher(wql).Get())
            {
                rows.Add(row);
            }
        }

        public bool MoveNext()
        {
            return ++index < rows.Count;
        }

        public string ReadString(string propertyName)
        {
            return rows[index][propertyName]?.ToString();
        }

        public ulong ReadUlong(string propertyName)
        {
            return Convert.ToUInt64(rows[index][propertyName]);
        }

        public uint ReadUint(string propertyName)
        {
            return Convert.ToUInt32(rows[index][propertyName]);
        }

        public ushort ReadUshort(string propertyName)
        {
            return Convert.ToUInt16(rows[index][propertyName]);
        }
    }
}
