using Briraria.Delo.Exceptions;
using Microsoft.Extensions.Logging;
using System;

namespace Briraria.Delo.Common
{
    /// <summary>
    /// Трассировка на уровне логики
    /// (используется для обработки исключительных случаев бизнес логики)
    /// </summary>
    public static class LogicTrace
    {
        /// <summary>
        /// A separate category from Briraria.Delo.App, so business-rule errors can be filtered on
        /// their own.
        /// </summary>
        const string SOURCE_NAME = "Briraria.Delo.Logic";
        private static ILogger GetLogger()
        {
            return Briraria.Delo.Trace.TraceLoggerFactory.Real.CreateLogger(SOURCE_NAME);
        }
        /// <summary>
        /// Трассировка ошибок
        /// </summary>
        public static Exception Err(string message, params object[] args)
        {
            // Returns the exception for the caller to throw. The message must use numeric
            // placeholders, because string.Format also applies it.
            try
            {
                ILogger logger = GetLogger();
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(message, args);
                }


                return new LogicException(string.Format(message, args));
            }
            catch
            {
                // On any failure a plain Exception comes back, so handlers that catch only
                // LogicException will not see it.
                return new Exception(message);
            }
        }

        /// <summary>
        /// Трассировка некритичных ошибок типа Warning
        /// </summary>
        public static void Warn(string message, params object[] args)
        {
            // Unlike Err, a logging failure here propagates to the caller.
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
