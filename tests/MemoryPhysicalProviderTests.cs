/*
 * Drives the memory provider end to end. Each Run writes the WMI data file, points WMI_DATA at it,
 * captures standard error as the event log and collects what the provider hands on. The state file
 * lasts across runs within one test. Each test edits one part of the sample, such as a module
 * property or the SMBIOS table, and checks the records, the diffing against the last run, and the
 * event entries.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.MemoryPhysical;
using IXVEVO.TouchpointAnalyticsClient.Providers.MemoryPhysical;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// WMI_DATA and standard error are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class MemoryPhysicalProviderTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so each test gets fresh names. The state file is
        /// absent at first, so the first Run reports every module.
        /// </summary>
        private readonly string wmiFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wmi.json");
        private readonly string stateFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".state.json");
        /// <summary>
        /// Standard-error text of the last Run, one "Type ID Source: message" line per event entry.
        /// </summary>
        private string events;

        private class ListCollector : IDataClassCollector
        {
            public readonly List<MemoryPhysicalDataClass> Records = new List<MemoryPhysicalDataClass>();

            public void Collect(DataClass dataClass)
            {
                Records.Add((MemoryPhysicalDataClass)dataClass);
            }
        }

        /// <summary>
        /// The sample machine that the example starts on: S1001 with its own bank label and S1002
        /// with a blank one, SMBIOS ranks 2 and 1, and two arrays of two slots.
        /// </summary>
        private static JObject Sample()
        {
            // Read from AppContext.BaseDirectory, so wmi.json has to sit next to the test
            // assembly.
            return JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "wmi.json")));
        }

        private static JObject Module(JObject wmi, int index)
        {
            return (JObject)wmi["root\\cimv2"]["Win32_PhysicalMemory"][index];
        }

        /// <summary>
        /// Every call in a test reuses one state file, so each call is diffed against the previous
        /// call's records. If the provider throws, standard error is still restored, but events
        /// keeps its old text.
        /// </summary>
        private List<MemoryPhysicalDataClass> Run(JObject wmi)
        {
            File.WriteAllText(wmiFile, wmi.ToString());
            Environment.SetEnvironmentVariable("WMI_DATA", wmiFile);
            ListCollector collector = new ListCollector();
            TextWriter stderr = Console.Error;
            StringWriter eventLog = new StringWriter();
            Console.SetError(eventLog);
            try
            {
                new MemoryPhysicalProvider().CollectNewDataClasses(new ProviderStateFile(stateFile), collector);
            }
            finally
            {
                Console.SetError(stderr);
            }
            events = eventLog.ToString();
            return collector.Records;
        }

        public void Dispose()
        {
            File.Delete(wmiFile);
            File.Delete(stateFile);
        }

        [Fact]
        public void CollectsEachModuleWithSmBiosRanksAndBankLabelFallback()
        {
            List<MemoryPhysicalDataClass> records = Run(Sample());

            Assert.Equal(new[] { "S1001", "S1002" }, records.Select(r => r.ID));
            MemoryPhysicalDataClass first = records[0], second = records[1];
            Assert.Equal("BANK 0", first.BankLabel);
            Assert.Equal(8192UL, first.Capacity);
            Assert.Equal("DIMM 0", first.DeviceLocator);
            Assert.Equal(3200U, first.Speed);
            Assert.Equal((ushort)72, first.TotalWidth);
            Assert.Equal("detected", first.Detected);
            Assert.Equal((byte?)2, first.Ranks);
            Assert.Equal("BANK 1", second.BankLabel);
            Assert.Equal(16384UL, second.Capacity);
            Assert.Equal((byte?)1, second.Ranks);
            Assert.All(records, r => Assert.Equal((ushort)4, r.TotalSlots));
            Assert.Contains("Information 7164 MemoryPhysical: Unable to get data from WMI 'Win32_PhysicalMemory.BankLabel'", events);
        }

        [Fact]
        public void SendsOnlyWhatChangedSinceTheLastRun()
        {
            JObject wmi = Sample();
            Assert.Equal(2, Run(wmi).Count);
            Assert.Empty(Run(wmi));

            Module(wmi, 0)["Speed"] = 2666;
            List<MemoryPhysicalDataClass> changed = Run(wmi);
            Assert.Equal("S1001", Assert.Single(changed).ID);
            Assert.Equal(2666U, changed[0].Speed);

            Module(wmi, 1).Remove();
            MemoryPhysicalDataClass removed = Assert.Single(Run(wmi));
            Assert.Equal("S1002", removed.ID);
            Assert.Equal("removed", removed.Detected);
            Assert.Equal((byte?)1, removed.Ranks);
            Assert.Empty(Run(wmi));
        }

        [Fact]
        public void WmiQueryThatCannotBeOpenedSendsNothingAndKeepsTheStateFile()
        {
            JObject wmi = Sample();
            Run(wmi);
            string state = File.ReadAllText(stateFile);

            ((JObject)wmi["root\\cimv2"]).Remove("Win32_PhysicalMemory");
            Assert.Empty(Run(wmi));
            Assert.Equal(state, File.ReadAllText(stateFile));
            Assert.Contains("Warning 7161 MemoryPhysical: Error while fetching values from WMI: Invalid class", events);
        }

        [Fact]
        public void NoSmBiosTableGivesRanksZeroAndNoFallbackLabel()
        {
            JObject wmi = Sample();
            ((JObject)wmi["root\\wmi"]).Remove("MSSmBios_RawSMBiosTables");

            List<MemoryPhysicalDataClass> records = Run(wmi);

            Assert.All(records, r => Assert.Equal((byte?)0, r.Ranks));
            Assert.Equal("", records[1].BankLabel);
            Assert.Contains("Warning 7166 MemoryPhysical: Unable to get bank-label from WMI/SMBiosTable", events);
        }

        [Fact]
        public void SerialThatSmBiosLacksGivesRanksNull()
        {
            JObject wmi = Sample();
            Module(wmi, 0)["SerialNumber"] = "S9999";

            List<MemoryPhysicalDataClass> records = Run(wmi);

            Assert.Null(records[0].Ranks);
            Assert.Equal((byte?)1, records[1].Ranks);
        }

        [Fact]
        public void SmBiosTableCutInsideAModuleKeepsTheModulesBeforeIt()
        {
            JObject wmi = Sample();
            JToken table = wmi["root\\wmi"]["MSSmBios_RawSMBiosTables"][0];
            // Ends just past the header of the second memory device, at byte 90.
            table["SmBiosData"] = new JArray(table["SmBiosData"].Take(94));

            List<MemoryPhysicalDataClass> records = Run(wmi);

            // The first device lies wholly within the kept bytes; the cut second device yields
            // null, not a failed run.
            Assert.Equal((byte?)2, records[0].Ranks);
            Assert.Null(records[1].Ranks);
        }

        [Fact]
        public void RowThatDoesNotConvertDropsThatModuleAlone()
        {
            JObject wmi = Sample();
            Module(wmi, 0)["Capacity"] = "eight gigabytes";

            Assert.Equal("S1002", Assert.Single(Run(wmi)).ID);
            Assert.Contains("Warning 7162 MemoryPhysical: Exception parsing Memory data", events);
        }
    }
}
