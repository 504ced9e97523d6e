using Microsoft.Extensions.Logging;
using System;

namespace Briraria.Delo.Common
{


    /// <summary>
    /// Трассировка на уровне приложения 
    /// (используется для обработки ошибок логики приложения)
    /// </summary>
    public static class AppTrace
    {
        /// <summary>
        /// A separate category lets log filters treat application errors apart from
        /// Briraria.Delo.Logic.
        /// </summary>
        const string SOURCE_NAME = "Briraria.Delo.App";

        private static ILogger GetLogger()
        {
            return Briraria.Delo.Trace.TraceLoggerFactory.Real.CreateLogger(SOURCE_NAME);
        }

        /// <summary>
        /// Трассировка ошибок
        /// </summary>
        public static Exception Err(string message, params object[] args)
        {
            // Returns the exception instead of throwing it, so callers write "throw
            // AppTrace.Err(...)".
            return ErrEx(message, null, args);
        }

        /// <summary>
        /// Трассировка ошибок, с предыдущей ошибкой
        /// </summary>
        public static Exception ErrEx(string message, Exception ex = null, params object[] args)
        {
            try
            {
                ILogger logger = GetLogger();
                if (logger.IsEnabled(LogLevel.Error))
                {
                    // The message serves both as a log template and as a string.Format pattern.
                    // Only numeric placeholders such as {0} work for both. A named one such as
                    // {Id} makes string.Format fail.
                    logger.LogError(message, args);
                }


                return new Exception(string.Format(message, args), ex);
            }
            catch
            {
                // If logging or formatting fails, the unformatted message is returned and ex is
                // dropped.
                return new Exception(message);
            }
        }

        /// <summary>
        /// Трассировка некритичных ошибок типа Warning
        /// </summary>
        public static void Warn(string message, params object[] args)
        {
            ILogger logger = GetLogger();
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning(message, args);
            }
        }

        /// <summary>
        /// Трассировка некритичных ошибок типа Info
        /// </summary>
        public static void Info(string message, params object[] args)
        {
            ILogger logger = GetLogger();
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation(message, args);
            }
            // Info messages also go to the "Briraria.Delo.Sampling" category, which is enabled
            // independently.
            ILogger sampleLogger = Briraria.Delo.Trace.TraceLoggerFactory.Real.CreateLogger("Briraria.Delo.Sampling");
            if (sampleLogger.IsEnabled(LogLevel.Information))
            {
                sampleLogger.LogInformation(message, args);
            }
        }

        /// <summary>
        /// Трассировка полезной информации для понимания логики
        /// </summary>
        public static void Verbose(string message, params object[] args)
        {
            ILogger logger = GetLogger();
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace(message, args);
            }
        }
    }
}
