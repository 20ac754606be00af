using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// The records that a provider handed on last time, kept as JSON in the file that the host
    /// names. No file means no records.
    /// </summary>
    public class ProviderStateFile
    {
        private readonly string path;

        public ProviderStateFile(string path)
        {
            this.path = path;
        }

        public List<T> Read<T>()
        {
            if (!File.Exists(path))
                return new List<T>();
            return JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(path));
        }

        public void Write<T>(List<T> records)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(records));
        }
    }
}
