/*
 * Writes database tracing to a logger named after the DB namespace, checking first whether each
 * level is enabled. It also decides from a configured millisecond threshold, default 2000, whether
 * a command's time deserves a warning.
 */
using Briraria.Delo.App;
using Briraria.Delo.Trace;
using Microsoft.Extensions.Logging;
using System;

namespace Briraria.Delo.DB {
	static class DBTrace {

		private const string SOURCE_NAME = "Briraria.Delo.DB";

		public static CfgValue<int> WarnMilliSeconds = new("Briraria:LongCmdWarnMilliSeconds", 2000);

		/// <summary>
		/// Seconds are compared in milliseconds: 2.5 s gives 2500, which is above the default 2000.
		/// </summary>
		public static bool NeedWarn(string cmdID, double spentTime) =>
			spentTime * 1000 > WarnMilliSeconds.GetValue();

		private static ILogger GetLogger() => TraceLoggerFactory.Real.CreateLogger(SOURCE_NAME);

		public static Exception Err(string message, params object[] args) {
			try {
				var logger = GetLogger();
				if (logger.IsEnabled(LogLevel.Error)) 
					logger.LogError(message, args);
				// If logging or formatting throws, the catch returns an exception with the
				// unformatted message.
				return new Exception(String.Format(message, args));
			}
			catch {
				return new Exception(message);
			}
		}

		public static void Warn(string message, params object[] args) {
			var logger = GetLogger();
			if (logger.IsEnabled(LogLevel.Warning)) 
				logger.LogWarning(message, args);
		}
		public static void Info(string message, params object[] args) {
			var logger = GetLogger();
			if (logger.IsEnabled(LogLevel.Information)) 
				logger.LogInformation(message, args);
		}
		public static void Verbose(string message, params object[] args) {
			var logger = GetLogger();
			if (logger.IsEnabled(LogLevel.Trace)) 
				logger.LogTrace(message, args);
		}
	}

}
