/*
 * Serializable set of flags controlling a data load: whether to force a reload, whether the result
 * may be cached, and whether it is recorded as loaded. It also carries a command id, a read-only
 * database switch and an optional timeout. Static presets cover common combinations.
 */
using System;

namespace Briraria.Delo.Common
{
    [Serializable]
    public class LoadOptions
    {
        /// <summary>
        /// Because this defaults to true, a new instance has the same settings as Default.
        /// </summary>
        public bool WriteToLoaded { get; set; } = true;
        public bool ForceReload { get; set; }
        public bool NonCachable { get; set; }
        public string CmdID { get; set; }

        public bool UseReadOnlyDB { get; set; }
        public int? Timeout { get; set; }

        /// <summary>
        /// Presets are shared static instances with settable properties, so a change made through
        /// one is seen by every user of that preset.
        /// </summary>
        public static LoadOptions Reload = new LoadOptions() { ForceReload = true, NonCachable = false, WriteToLoaded = true };
        /// <summary>
        /// Forces a fresh read that is neither cached nor recorded as loaded.
        /// </summary>
        public static LoadOptions ForEdit = new LoadOptions() { ForceReload = true, NonCachable = true, WriteToLoaded = false };
        public static LoadOptions OnlyLoaded = new LoadOptions() { ForceReload = false, NonCachable = true, WriteToLoaded = true };
        internal static LoadOptions Default = new LoadOptions() { ForceReload = false, NonCachable = false, WriteToLoaded = true };
        /// <summary>
        /// This is the one preset that selects the read-only database.
        /// </summary>
        public static LoadOptions ReadOnly = new LoadOptions() { ForceReload = false, NonCachable = true, WriteToLoaded = true, UseReadOnlyDB = true };
    }
}
