using System.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class WmiUtils
    {
        /// <summary>
        /// path is "namespace:Class". Gives the property of the first instance, default(T) when
        /// there is none.
        /// </summary>
        public static T GetSingleWmiValue<T>(string path, string property)
        {
            string[] parts = path.Split(':');
            foreach (ManagementBaseObject instance in new ManagementObjectSearcher(parts[0], "SELECT " + property + " FROM " + parts[1]).Get())
            {
                return (T)instance[property];
            }
            return default(T);
        }
    }
}
