/*
 * Holds settable process-wide hooks: a configuration lookup delegate and a logger factory that
 * defaults to TraceLoggerFactory.
 */
using Briraria.Delo.Trace;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;

namespace Briraria.Delo.App;

[Obsolete("не нужен при отказе от FW")]
public static class HttpDI
{
  public static Func<string, string, string, string> GetConfigValue { get; set; }
  public static ILoggerFactory LoggerFactory { get; set; } = new TraceLoggerFactory();
}
