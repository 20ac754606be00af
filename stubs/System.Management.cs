// Stand-in for WMI, which this machine lacks: serves the instances of the JSON file that the
// environment variable WMI_DATA names, shaped { "namespace": { "Class": [ { "Property": value } ] } }.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly JsonElement instance;

        internal ManagementBaseObject(JsonElement instance)
        {
            this.instance = instance;
        }

        public object this[string propertyName]
        {
            get
            {
                if (!instance.TryGetProperty(propertyName, out JsonElement value))
                    throw new ManagementException("Not found");
                switch (value.ValueKind)
                {
                    case JsonValueKind.String:
                        return value.GetString();
                    case JsonValueKind.Number:
                        // Integers come back as long when they fit, whatever the property's type,
                        // whereas WMI boxes each value as its CIM type, such as UInt32 for a
                        // uint32.
                        if (value.TryGetInt64(out long number))
                            return number;
                        if (value.TryGetUInt64(out ulong large))
                            return large;
                        return value.GetDouble();
                    case JsonValueKind.Array:
                        return value.EnumerateArray().Select(b => b.GetByte()).ToArray();
                    case JsonValueKind.Null:
                        return null;
                    default:
                        return value.ToString();
                }
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string scope;
        private readonly string query;

        public ManagementObjectSearcher(string query) : this(@"root\cimv2", query)
        {
        }

        public ManagementObjectSearcher(string scope, string query)
        {
            this.scope = scope;
            this.query = query;
        }

        /// <summary>
        /// The class is the word after FROM. A class that the file lacks, or no file, throws as
        /// WMI's "Invalid class" does.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            // Only the word after FROM is used. The property list and any WHERE clause are
            // ignored, and every instance of the class comes back, unlike WMI, which filters and
            // selects.
            string[] words = query.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            int from = Array.FindIndex(words, w => string.Equals(w, "FROM", StringComparison.OrdinalIgnoreCase));
            string className = from >= 0 && from + 1 < words.Length ? words[from + 1] : null;
            string path = Environment.GetEnvironmentVariable("WMI_DATA");
            if (className == null || string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new ManagementException("Invalid class");
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(path)))
            {
                if (!document.RootElement.TryGetProperty(scope, out JsonElement classes)
                    || !classes.TryGetProperty(className, out JsonElement instances))
                    throw new ManagementException("Invalid class");
                return new ManagementObjectCollection(instances.EnumerateArray().Select(i => new ManagementBaseObject(i.Clone())).ToList());
            }
        }
    }
}
