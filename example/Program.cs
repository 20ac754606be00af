using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Providers.MemoryPhysical;
using Newtonsoft.Json;
using System;
using System.Reflection;

namespace Example
{
    /// <summary>
    /// Does the host's part: runs the provider once against the state file named by the first
    /// argument and prints each record that it hands on.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(Assembly.GetEntryAssembly()));
            new MemoryPhysicalProvider().CollectNewDataClasses(new ProviderStateFile(args[0]), new ConsoleCollector());
        }

        private class ConsoleCollector : IDataClassCollector
        {
            public void Collect(DataClass dataClass)
            {
                Console.WriteLine(dataClass.GetType().GetCustomAttribute<DataClassKeyAttribute>().Key + " " + JsonConvert.SerializeObject(dataClass));
            }
        }
    }
}
