/*
 * Wraps log4net loggers in ILog so that callers see only Debug and Warn. Where the output goes
 * depends on how the host configures log4net.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    /// <summary>
    /// Hands each call on to log4net, which the host configures.
    /// </summary>
    public static class LogManager
    {
        public static ILog GetLogger(Type type)
        {
            // Makes a new wrapper on each call, around the log4net logger named after the given
            // type.
            return new Log4NetLog(log4net.LogManager.GetLogger(type));
        }

        private class Log4NetLog : ILog
        {
            private readonly log4net.ILog log;

            public Log4NetLog(log4net.ILog log)
            {
                this.log = log;
            }

            public void Debug(string message)
            {
                log.Debug(message);
            }

            public void Warn(string message, Exception exception)
            {
                log.Warn(message, exception);
            }
        }
    }
}
