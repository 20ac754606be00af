// Stand-in for the Windows event log, which this machine lacks: each entry is one line on standard error.
namespace System.Diagnostics
{
    public enum EventLogEntryType
    {
        Warning = 2,
        Information = 4
    }

    public class EventLog
    {
        public static void WriteEntry(string source, string message, EventLogEntryType type, int eventID)
        {
            Console.Error.WriteLine($"{type} {eventID} {source}: {message}");
        }
    }
}
