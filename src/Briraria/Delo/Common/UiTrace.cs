/*
 * Routes UI messages to a logger named by SOURCE_NAME. It also supplies two warning thresholds:
 * command duration, which is delegated to DBTrace, and a record count compared against a
 * configured limit.
 */
namespace Briraria.Delo.Common
{
    using Briraria.Delo.App;
    using Briraria.Delo.DB;
    using Briraria.Delo.Trace;
    using Microsoft.Extensions.Logging;
    using System;


    public static class UiTrace
    {
        private const string SOURCE_NAME = "Briraria.Delo.UI";

        /// <summary>
        /// Read through CfgValue, so a configuration change takes effect within about two seconds;
        /// the default is 5000.
        /// </summary>
        public static CfgValue<long> WarnQuantityDfaRecords = new CfgValue<long>("Briraria:LongCmdWarnMilliSeconds", 5 * 1000);

        public static bool NeedWarn(string cmdID, double spentTime)
        {
            return DBTrace.NeedWarn(cmdID, spentTime);
        }
        public static bool NeedWarnQuantity(long number)
        {
            return number > WarnQuantityDfaRecords.GetValue();
        }
        /// <summary>
        /// Creates a logger on every call rather than holding one.
        /// </summary>
        internal static ILogger GetLogger()
        {
            return TraceLoggerFactory.Real.CreateLogger(SOURCE_NAME);
        }
        /// <summary>
        /// Logs the message at error level and returns, rather than throws, an exception with the
        /// formatted text. If logging or formatting fails, the exception carries the raw message
        /// instead.
        /// </summary>
        public static Exception Err(string message, params object[] args)
        {
            try
            {
                var log = GetLogger();
                if (log.IsEnabled(LogLevel.Error))
                    log.LogError(message, args);

                return new Exception(string.Format(message, args));
            }
            catch
            {
                return new Exception(message);
            }
        }
        public static void Warn(string message, params object[] args)
        {
            var log = GetLogger();
            if (log.IsEnabled(LogLevel.Warning))
                log.LogWarning(message, args);
        }
        public static void Info(string message, params object[] args)
        {
            var log = GetLogger();
            if (log.IsEnabled(LogLevel.Information))
                log.LogInformation(message, args);
        }
        public static void Verbose(string message, params object[] args)
        {
            var log = GetLogger();
            if (log.IsEnabled(LogLevel.Trace))
                log.LogTrace(message, args);
        }
    }
}
