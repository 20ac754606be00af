/*
 * The logging calls this code makes: debug text, and warnings that carry an exception.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    public interface ILog
    {
        void Debug(string message);

        void Warn(string message, Exception exception);
    }
}
