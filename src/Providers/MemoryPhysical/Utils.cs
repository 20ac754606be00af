/*
 * Extracts memory-device entries from a raw SMBIOS table buffer. GetSmBiosMemoryData finds
 * structure starts with Search, has Table.BuildTable parse the header and string set at each hit,
 * and copies four values out of the resulting MemoryDeviceTable. Table keeps the buffer and read
 * cursor in static fields, so BuildTable must set them before the protected constructor runs. The
 * field accessors keep reading through that static buffer afterwards, which is why
 * GetSmBiosMemoryData reads the values right after each build.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.MemoryPhysical
{
    internal static class Utils
    {
        internal static List<MemoryData> GetSmBiosMemoryData(byte[] data)
        {
            List<MemoryData> listMemoryData = new List<MemoryData>();
            // Matches the double zero that ends the previous structure's string set, followed by
            // the memory-device type code, so a hit at index i puts that structure's type byte at
            // i + 2.
            byte[] pattern = new byte[] { 0x00, 0x00, (byte)TableTypes.MemoryDevice };
            List<int> iList = Search(data, pattern);
            if (iList.Count > 0)
            {
                foreach (int i in iList)
                {
                    // BuildTable returns null when the header does not fit in the buffer, and such
                    // hits are skipped.
                    MemoryDeviceTable memoryDeviceTable = (MemoryDeviceTable)Table.BuildTable(data, i + 2);
                    if (memoryDeviceTable == null)
                        continue;
                    MemoryData memoryData = new MemoryData();
                    memoryData.BankLocator = memoryDeviceTable.BankLocator;
                    memoryData.DeviceLocator = memoryDeviceTable.DeviceLocator;
                    memoryData.SerialNumber = memoryDeviceTable.SerialNumber;
                    // Attributes is null when the structure's formatted area is 27 bytes or
                    // shorter.
                    memoryData.Attribute = memoryDeviceTable.Attributes;
                    listMemoryData.Add(memoryData);
                }
            }
            return listMemoryData;
        }

        /// <summary>
        /// Returns every start index where the pattern occurs, overlaps included, by checking the
        /// first byte and then comparing the rest from the last byte backwards. When data is
        /// shorter than the pattern, the limit is zero or negative and the result is empty.
        /// </summary>
        private static List<int> Search(byte[] data, byte[] pattern)
        {
            List<int> indexes = new List<int>();

            int blockLimit = (data.Length - pattern.Length) + 1;
            for (int tmpIndex = 0; tmpIndex < blockLimit; tmpIndex++)
            {
                if (data[tmpIndex] == pattern[0])
                {
                    int i;
                    for (i = (pattern.Length - 1); ((i >= 1) && (data[tmpIndex + i] == pattern[i])); i--)
                    {
                    }
                    // The inner loop only reaches 0 when bytes 1 through the last all matched; a
                    // mismatch stops it at a higher index. Example: data 05 00 00 11 with pattern
                    // 00 00 11 matches at index 1 only.
                    if (i == 0)
                    {
                        indexes.Add(tmpIndex);
                    }
                }
            }
            return indexes;
        }

        internal class Table
        {
            /// <summary>
            /// Shared by the constructor and every accessor; BuildTable sets both before each
            /// construction.
            /// </summary>
            protected static int sDataCursor;
            protected static byte[] sDataBytes;

            protected TableTypes mType;
            protected int mFormattedSize;
            protected int mUnformattedSize;
            protected int mHandle;
            protected int mBaseOffset;

            protected List<string> mStrings;

            /// <summary>
            /// Reads the header at the cursor: a type byte, a formatted-length byte and a
            /// little-endian two-byte handle. It then walks the string set that starts
            /// formatted-length bytes after the base, where each string ends in a zero and the set
            /// ends with an extra zero. Example: at base 100 with length 40 and bytes "AB\0C\0\0"
            /// at 140, it stores "AB" and "C", leaves the cursor at 146 and records an unformatted
            /// size of 6.
            /// </summary>
            protected Table()
            {
                mBaseOffset = sDataCursor;

                mType = (TableTypes)sDataBytes[sDataCursor++];
                mFormattedSize = sDataBytes[sDataCursor++];

                mHandle = sDataBytes[sDataCursor++];
                mHandle += (sDataBytes[sDataCursor++] << 8);

                int start = mBaseOffset + mFormattedSize;

                mStrings = new List<string>();

                mUnformattedSize = start;

                sDataCursor = start;
                while (sDataBytes[sDataCursor++] != 0)
                {
                    while (sDataBytes[sDataCursor++] != 0) ;
                    // The outer test already consumed the first character, so the string spans
                    // from start up to the byte before its terminator.
                    mStrings.Add(Encoding.ASCII.GetString(sDataBytes, start, sDataCursor - start - 1));
                    start = sDataCursor;
                }

                // With no strings, the outer test consumed only the first of the two terminating
                // zeros, so the second is skipped here; an empty set gives an unformatted size of
                // 2.
                if (mStrings.Count == 0)
                    sDataCursor++;

                mUnformattedSize = sDataCursor - mUnformattedSize;
            }

            /// <summary>
            /// Builds a MemoryDeviceTable whatever the type byte says; it is the caller's search
            /// pattern that selects memory devices. Returns null unless the cursor lies inside the
            /// buffer, the four header bytes fit, and the formatted length read at cursor + 1 fits.
            /// </summary>
            internal static Table BuildTable(byte[]byteArray, int cursor)
            {
                Table table = null;

                sDataCursor = cursor;
                sDataBytes = byteArray;

                if ((sDataCursor < sDataBytes.Length) && (sDataBytes.Length >= (sDataCursor + 4)) &&
                    (sDataBytes.Length >= (sDataCursor + sDataBytes[sDataCursor + 1])))
                {
                    table = new MemoryDeviceTable();
                }

                return table;
            }

            /// <summary>
            /// Offsets are relative to the structure start and must lie inside the formatted area;
            /// beyond it the getter returns null, so shorter structures simply lack their later
            /// fields.
            /// </summary>
            protected byte? GetByte(int offset)
            {
                if (offset < 0 || offset >= mFormattedSize)
                    return null;

                return sDataBytes[mBaseOffset + offset];
            }

            /// <summary>
            /// The bound keeps every byte of the value inside the formatted area: with a length of
            /// 34, GetWord accepts offsets up to 32 and GetDWord up to 30. BitConverter reads in
            /// the machine's byte order.
            /// </summary>
            protected ushort? GetWord(int offset)
            {
                if (offset < 0 || offset >= mFormattedSize - 1)
                    return null;

                return BitConverter.ToUInt16(sDataBytes, mBaseOffset + offset);
            }

            protected uint? GetDWord(int offset)
            {
                if (offset < 0 || offset >= mFormattedSize - 3)
                    return null;

                return BitConverter.ToUInt32(sDataBytes, mBaseOffset + offset);
            }

            protected ulong? GetQWord(int offset)
            {
                if (offset < 0 || offset >= mFormattedSize - 7)
                    return null;

                return BitConverter.ToUInt64(sDataBytes, mBaseOffset + offset);
            }

            /// <summary>
            /// The byte at offset is a 1-based index into the string set. An index of 0, or one
            /// past the last string, gives an empty string, while an offset outside the formatted
            /// area gives null.
            /// </summary>
            protected string GetIndexedString(int offset)
            {
                if (offset < 0 || offset >= mFormattedSize)
                    return null;

                byte index = sDataBytes[mBaseOffset + offset];

                if (index > 0 && index <= mStrings.Count)
                    return mStrings[index - 1];

                return String.Empty;
            }

            /// <summary>
            /// Bits above 7 carry into the following bytes, e.g. offset 3 bit 10 reads bit 2 of
            /// offset 4; the offset check runs after that shift.
            /// </summary>
            protected bool? GetBooleanBit(int offset, int bit)
            {
                while (bit > 7)
                {
                    bit -= 8;
                    ++offset;
                }

                if (offset < 0 || offset >= mFormattedSize)
                    return null;

                byte bits = sDataBytes[mBaseOffset + offset];
                byte mask = (byte)(1 << bit);

                return ((bits & mask) != 0);
            }

            private TableTypes TableType
            {
                get { return mType; }
            }
        }

        /// <summary>
        /// Exposes the fields of a memory-device structure by fixed offset from its start. Each
        /// property reads the buffer on access and returns null or empty as the Table getters
        /// decide.
        /// </summary>
        internal class MemoryDeviceTable : Table
        {
            public ushort? PhysicalMemoryArrayHandle
            {
                get { return GetWord(4); }
            }

            public ushort? MemoryErrorInfoHandle
            {
                get { return GetWord(6); }
            }

            public ushort? TotalWidth
            {
                get { return GetWord(8); }
            }

            public ushort? DataWidth
            {
                get { return GetWord(10); }
            }

            public ushort? Size
            {
                get { return GetWord(12); }
            }

            public byte? FormFactor
            {
                get { return GetByte(14); }
            }

            public byte? DeviceSet
            {
                get { return GetByte(15); }
            }

            public string DeviceLocator
            {
                get { return GetIndexedString(16); }
            }

            public string BankLocator
            {
                get { return GetIndexedString(17); }
            }

            public byte? MemoryType
            {
                get { return GetByte(18); }
            }

            public ushort? TypeDetail
            {
                get { return GetWord(19); }
            }

            public ushort? Speed
            {
                get { return GetWord(21); }
            }

            public string Manufacturer
            {
                get { return GetIndexedString(23); }
            }

            public string SerialNumber
            {
                get { return GetIndexedString(24); }
            }

            public string AssetTag
            {
                get { return GetIndexedString(25); }
            }

            public string PartNumber
            {
                get { return GetIndexedString(26); }
            }

            public byte? Attributes
            {
                get { return GetByte(27); }
            }

            public uint? ExtendedSize
            {
                get { return GetDWord(28); }
            }

            public ushort? ConfiguredSpeed
            {
                get { return GetWord(32); }
            }
        }

        /// <summary>
        /// MemoryDevice supplies the last byte of the search pattern in GetSmBiosMemoryData.
        /// </summary>
        internal enum TableTypes : byte
        {
            All = 0xFF,
            Bios = 0,
            System = 1,
            BaseBoard = 2,
            SystemEnclosure = 3,
            Processor = 4,
            MemoryController = 5,
            MemoryModule = 6,
            Cache = 7,
            PortConnector = 8,
            SystemSlot = 9,
            OnBoardDevices = 10,
            OEMStrings = 11,
            SystemConfigurationOptions = 12,
            BiosLangauge = 13,
            GroupAssociations = 14,
            SystemEventLog = 15,
            PhysicalMemoryArray = 16,
            MemoryDevice = 17,
            MemoryError32 = 18,
            MemoryArrayMappedAddress = 19,
            MemoryDeviceMappedAddress = 20,
            BuiltInPointingDevice = 21,
            PortableBattery = 22,
            SystemReset = 23,
            HardwareSecurity = 24,
            SystemPowerontrols = 25,
            VoltageProbe = 26,
            CoolingDevice = 27,
            TemperatureProbe = 28,
            ElectricalCurrentProbe = 29,
            OutOfBandRemoteAccess = 30,
            BootIntegrityService = 31,
            SystemBoot = 32,
            MemoryError64 = 33,
            ManagementDevice = 34,
            ManagementDeviceComponent = 35,
            ManagementDeviceThreshold = 36,
            MemoryChannel = 37,
            IPMIDevice = 38,
            SystemPowerSupply = 39,
            Inactive = 0x7E,
            EndOfTable = 0x7F,
            ServerSystemID = 0xC3
        }
    }
}
