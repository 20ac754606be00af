/*
 * Reads installed memory modules from WMI Win32_PhysicalMemory, one data class per row, and fills
 * gaps from the raw SMBIOS table that WMI also exposes. CollectNewDataClasses first builds the
 * module query, then loads the SMBIOS memory-device list once and shares it across all rows for
 * the bank-label fallback and the rank lookup, both matched by trimmed serial number. A failed
 * module query ends collection without merging, a failed SMBIOS load only logs and continues with
 * a null list, and a row that throws is logged and dropped. The collected list then goes to the
 * base class merge together with the state file.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.MemoryPhysical;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.MemoryPhysical
{
    public class MemoryPhysicalProvider : Provider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MemoryPhysicalProvider));

        public override string Name
        {
            get { return "MemoryPhysical"; }
        }

        public override Type DataClassType
        {
            get { return typeof(MemoryPhysicalDataClass); }
        }

        public override WindowsEventCodes DefaultErrorCode
        {
            get { return WindowsEventCodes.MemoryPhysical; }
        }

        /// <summary>
        /// Virtual, so a subclass can supply its own rows; CollectNewDataClasses enumerates
        /// whatever is returned with MoveNext.
        /// </summary>
        protected virtual ProviderDataQuery GetWmiQuery()
        {
            return new ProviderDataQuery("SELECT * FROM Win32_PhysicalMemory");
        }

        protected virtual ProviderDataQuery GetWinQuery_MemoryDevives()
        {
            return new ProviderDataQuery("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray");
        }

        public override void CollectNewDataClasses(ProviderStateFile providerStateFile, Commons.Interfaces.IDataClassCollector dataClassCollector)
        {
            List<MemoryPhysicalDataClass> currentDataclasses = new List<MemoryPhysicalDataClass>();
            ProviderDataQuery dataQuery;
            try
            {
                dataQuery = GetWmiQuery();
            }
            catch (Exception ex)
            {
                string warning = "Error while fetching values from WMI: " + ex.Message;
                LOG.Warn(warning, ex);
                base.LogWindowsEventWarning(warning, WindowsEventCodes.MemoryPhysicalWmiException);
                // Returning here skips MergeAndCollectDataclasses, so nothing at all is handed to
                // the collector for this run.
                return;
            }

            List<MemoryData> lstMemoryData = null;
            try
            {
                // Exceptions from parsing the SMBIOS bytes also surface here, leaving
                // lstMemoryData null so later lookups treat SMBIOS data as missing.
                lstMemoryData = GetSmBiosData();
            }
            catch (Exception ex)
            {
                string warning = "Error while extracting Rank value from SmBios WMI: " + ex.Message;
                LOG.Warn(warning, ex);
                base.LogWindowsEventWarning(warning, WindowsEventCodes.MemoryPhysical);
            }

            MemoryPhysicalDataClass mpdc;
            while (dataQuery.MoveNext())
            {
                mpdc = new MemoryPhysicalDataClass();
                mpdc.Detected = "detected";
                mpdc.DateTime = DateTime.Now;
                try
                {
                    // The serial is read first because GetBankLabelData and the Ranks lookup both
                    // match SMBIOS entries against it.
                    mpdc.MemorySn = dataQuery.ReadString("SerialNumber");
                    mpdc.BankLabel = GetBankLabelData(dataQuery, mpdc.MemorySn, lstMemoryData);
                    // Converts bytes to MiB with integer division, e.g. 8589934592 / 1024 / 1024 =
                    // 8192; a module under 1 MiB yields 0.
                    mpdc.Capacity = (dataQuery.ReadUlong("Capacity") / 1024) / 1024;
                    mpdc.DataWidth = dataQuery.ReadUshort("DataWidth");
                    mpdc.DeviceLocator = dataQuery.ReadString("DeviceLocator");
                    mpdc.FormFactor = dataQuery.ReadUshort("FormFactor");
                    mpdc.Manufacturer = dataQuery.ReadString("Manufacturer");
                    mpdc.MemoryType = dataQuery.ReadUshort("MemoryType");
                    mpdc.PartNumber = dataQuery.ReadString("PartNumber");
                    mpdc.PositionInRow = dataQuery.ReadUint("PositionInRow");
                    mpdc.Speed = dataQuery.ReadUint("Speed");
                    mpdc.TotalWidth = dataQuery.ReadUshort("TotalWidth");
                    mpdc.TypeDetail = dataQuery.ReadUshort("TypeDetail");
                    // Trimmed serial match, as for the bank label, where the first structure with
                    // that serial wins. Gives 0 when SMBIOS data is missing and null when it loaded
                    // but has no such serial.
                    mpdc.Ranks = lstMemoryData != null ? lstMemoryData.Where(x => x.SerialNumber?.Trim() == mpdc.MemorySn?.Trim()).Select(i => i.Attribute).FirstOrDefault() : 0;
                    // Queried again for every row, so each module carries the slot total read at
                    // that moment.
                    mpdc.TotalSlots = GetTotalSlots();

                    currentDataclasses.Add(mpdc);
                }
                catch (Exception ex)
                {
                    string warning = "Exception parsing Memory data: " + ex.Message;
                    LOG.Warn(warning, ex);
                    base.LogWindowsEventWarning(warning, WindowsEventCodes.MemoryPhysicalParseException);
                }
            }

            base.MergeAndCollectDataclasses(currentDataclasses, providerStateFile, dataClassCollector);
        }

        /// <summary>
        /// Prefers the WMI BankLabel and falls back to the SMBIOS bank locator only when that value
        /// is null, empty or whitespace. The fallback takes the first non-null SMBIOS entry whose
        /// trimmed serial equals the trimmed module serial, and a blank serial skips it. The result
        /// is never null: it is an empty string when no source had a value, which is also logged as
        /// a warning.
        /// </summary>
        private string GetBankLabelData(ProviderDataQuery dataQuery, string memorySerialNumber, List<MemoryData> lstMemoryData)
        {
            string bnkData = string.Empty;
            string msg = string.Empty;
            if (dataQuery != null)
            {
                try
                {
                    // A null BankLabel becomes empty, so the blank check below treats null and
                    // missing values alike.
                    bnkData = dataQuery.ReadString("BankLabel") ?? string.Empty;
                }
                catch (Exception ex)
                {
                    msg = $"Error in Win32_PhysicalMemory.BankLabel :: '{ex.Message}'";
                    LOG.Debug(msg);
                    base.LogWindowsEventWarning(msg, WindowsEventCodes.MemoryPhysicalBankLabelWmiException);
                    //Continue executing method to try and get Bank-Label data from WMI Object 'MSSmBios_MemoryDeviceTable'.
                }
            }

            if (string.IsNullOrWhiteSpace(bnkData))
            {
                msg = "Unable to get data from WMI \'Win32_PhysicalMemory.BankLabel\'.Fallback to SmbiosTable for devicelocator.";
                LOG.Debug(msg);
                base.LogWindowsEventInformation(msg, WindowsEventCodes.MemoryPhysicalBankLabelSmBiosFallback);
                if (!string.IsNullOrWhiteSpace(memorySerialNumber))
                {
                    // A null list from a failed SMBIOS load iterates as empty, so the label simply
                    // stays blank.
                    foreach (var memory in lstMemoryData ?? Enumerable.Empty<MemoryData>())
                    {
                        if (memory == null)
                            continue;
                        if (memory.SerialNumber?.Trim() == memorySerialNumber.Trim())
                        {
                            bnkData = memory.BankLocator?.Trim() ?? string.Empty;
                            break;
                        }
                    }
                }
                else
                {
                    msg = $"Memory SerialNumber is not valid :: '{memorySerialNumber}'";
                    LOG.Debug(msg);
                    base.LogWindowsEventInformation(msg, WindowsEventCodes.MemoryPhysicalInvalidSerialNumber);
                }
            }

            if (string.IsNullOrWhiteSpace(bnkData))
            {
                msg = "Unable to get bank-label from WMI/SMBiosTable";
                LOG.Debug(msg);
                base.LogWindowsEventWarning(msg, WindowsEventCodes.MemoryPhysicalBankLabelNotFound);
            }
            return bnkData;
        }

        /// <summary>
        /// Returns null when the WMI read fails or yields an empty buffer. Otherwise it returns the
        /// parsed list, which can be empty when no memory-device structures are found. Parse errors
        /// are not caught here and reach the caller.
        /// </summary>
        private List<MemoryData> GetSmBiosData()
        {
            byte[] buffer = null;
            List<MemoryData> listMemoryData = null;
            try
            {
                buffer = WmiUtils.GetSingleWmiValue<byte[]>(@"root\wmi:MSSmBios_RawSMBiosTables", "SmBiosData");
            }
            catch (Exception ex)
            {
                string warning = "Exception parsing Memory SmBios data: " + ex.Message;
                LOG.Warn(warning, ex);
                base.LogWindowsEventWarning(warning, WindowsEventCodes.MemoryPhysical);
            }
            if (buffer != null && buffer.Length > 0)
            {
                listMemoryData = Utils.GetSmBiosMemoryData(buffer);
            }
            return listMemoryData;
        }

        /// <summary>
        /// Sums MemoryDevices over every Win32_PhysicalMemoryArray row, e.g. two arrays reporting 4
        /// and 2 give 6. On an exception it logs and returns whatever was summed before the
        /// failure, which is 0 if the query itself failed.
        /// </summary>
        protected virtual ushort GetTotalSlots()
        {
            ushort memDevicesCount = 0;
            ProviderDataQuery dataQuery = null;
            try
            {
                dataQuery = GetWinQuery_MemoryDevives();
                if (dataQuery != null)
                {
                    while (dataQuery.MoveNext())
                    {
                        memDevicesCount += dataQuery.ReadUshort("MemoryDevices");
                    }
                }
            }
            catch (Exception ex)
            {
                string warning = "Error while fetching memorydevices values from WMI" + ex.Message;
                LOG.Warn(warning, ex);
                base.LogWindowsEventWarning(warning, WindowsEventCodes.MemoryPhysicalWmiException);
                dataQuery = null;
            }
            return memDevicesCount;
        }
    }

    /// <summary>
    /// Carries four values taken from one SMBIOS memory-device structure; the provider matches
    /// entries by SerialNumber and copies Attribute into Ranks.
    /// </summary>
    internal class MemoryData
    {
        public string BankLocator { get; set; }

        public string DeviceLocator { get; set; }

        public string SerialNumber { get; set; }

        public byte? Attribute { get; set; }
    }
}
