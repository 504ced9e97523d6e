/*
 * Logger factory contract that adds a read-only, obsolete Operation string.
 */
namespace Briraria.Delo.Trace
{
    using Microsoft.Extensions.Logging;

    public interface ILoggerCtx : ILoggerFactory
    {
        [System.Obsolete]
        string Operation { get; }
    }
}
