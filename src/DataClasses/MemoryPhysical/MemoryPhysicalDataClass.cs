/*
 * Holds one physical memory module reading as a serializable data class whose value equality
 * covers every hardware field. The provider fills one instance per WMI row and hands the list to
 * the base class for merging. Equals and GetHashCode use the same sixteen fields, so equal
 * instances always hash equally, while DateTime and ClassVersion take no part in either.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using Newtonsoft.Json;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.DataClasses.MemoryPhysical
{
    [DataClassKey("7.16")]
    public class MemoryPhysicalDataClass : DataClass, IDetectable
    {
        public override string ClassVersion
        {
            get { return "2.0"; }
        }

        public override DateTime DateTime { get; set; }

        /// <summary>
        /// Identity is the serial alone, so two modules with the same serial, or with an empty one,
        /// share an ID even when Equals tells them apart.
        /// </summary>
        public string ID
        {
            get { return MemorySn; }
        }

        /// <summary>
        /// Properties are serialized under the numeric keys "1" to "16" rather than their names, so
        /// renaming a property leaves the JSON unchanged, but changing or reusing a key does not.
        /// </summary>
        [JsonProperty("1")]
        public string BankLabel { get; set; }
        [JsonProperty("2")]
        public ulong Capacity { get; set; }
        [JsonProperty("3")]
        public ushort DataWidth { get; set; }
        [JsonProperty("4")]
        public string DeviceLocator { get; set; }
        [JsonProperty("5")]
        public ushort FormFactor { get; set; }
        [JsonProperty("6")]
        public string Manufacturer { get; set; }
        [JsonProperty("7")]
        public ushort MemoryType { get; set; }
        [JsonProperty("8")]
        public string PartNumber { get; set; }
        [JsonProperty("9")]
        public uint PositionInRow { get; set; }
        [JsonProperty("10")]
        public string MemorySn { get; set; }
        [JsonProperty("11")]
        public uint Speed { get; set; }
        [JsonProperty("12")]
        public ushort TotalWidth { get; set; }
        [JsonProperty("13")]
        public ushort TypeDetail { get; set; }

        [JsonProperty("14")]
        public string Detected { get; set; }
        /// <summary>
        /// Starts at 0, yet the provider always overwrites it and can leave null when the SMBIOS
        /// data has no matching serial; null and 0 compare unequal in Equals.
        /// </summary>
        [JsonProperty("15")]
        public byte? Ranks { get; set; } = 0;
        [JsonProperty("16")]
        public ushort TotalSlots { get; set; }

        /// <summary>
        /// Compares every serialized field with ordinal string equality, where two nulls match. It
        /// has no null check, so it is only reached through Equals(object), which handles null
        /// first.
        /// </summary>
        protected bool Equals(MemoryPhysicalDataClass other)
        {
            return string.Equals(BankLabel, other.BankLabel)
                    && Capacity == other.Capacity
                    && DataWidth == other.DataWidth
                    && string.Equals(DeviceLocator, other.DeviceLocator)
                    && FormFactor == other.FormFactor
                    && string.Equals(Manufacturer, other.Manufacturer)
                    && MemoryType == other.MemoryType
                    && string.Equals(PartNumber, other.PartNumber)
                    && PositionInRow == other.PositionInRow
                    && string.Equals(MemorySn, other.MemorySn)
                    && Speed == other.Speed
                    && TotalWidth == other.TotalWidth
                    && TypeDetail == other.TypeDetail
                    && string.Equals(Detected, other.Detected)
                    && Ranks == other.Ranks
                    && TotalSlots == other.TotalSlots;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires an exact runtime type match, so an instance of a derived type never equals
            // a base instance even when all fields are identical.
            return obj.GetType() == GetType() && Equals((MemoryPhysicalDataClass)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Folds each field in Equals order by multiplying the running value by 397 and
                // XORing in the next hash. The unchecked block makes overflow wrap instead of
                // throwing, and null strings add 0.
                var hashCode = (BankLabel != null ? BankLabel.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ Capacity.GetHashCode();
                hashCode = (hashCode * 397) ^ DataWidth.GetHashCode();
                hashCode = (hashCode * 397) ^ (DeviceLocator != null ? DeviceLocator.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ FormFactor.GetHashCode();
                hashCode = (hashCode * 397) ^ (Manufacturer != null ? Manufacturer.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ MemoryType.GetHashCode();
                hashCode = (hashCode * 397) ^ (PartNumber != null ? PartNumber.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (int)PositionInRow;
                hashCode = (hashCode * 397) ^ (MemorySn != null ? MemorySn.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (int)Speed;
                hashCode = (hashCode * 397) ^ TotalWidth.GetHashCode();
                hashCode = (hashCode * 397) ^ TypeDetail.GetHashCode();
                hashCode = (hashCode * 397) ^ (Detected != null ? Detected.GetHashCode() : 0);
                // A null Ranks hashes the same as a Ranks of 0; this is allowed, since unequal
                // values may share a hash.
                hashCode = (hashCode * 397) ^ Ranks.GetHashCode();
                hashCode = (hashCode * 397) ^ TotalSlots.GetHashCode();
                return hashCode;
            }
        }
    }
}
