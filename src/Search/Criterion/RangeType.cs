/*
 * Internal delegate that prepares a bound value, and a flags enum of bound kinds.
 */
namespace Search.Criterion
{
    using System;
    using System.Runtime.InteropServices;

    using Search.Nodes;

    /// <summary>
    /// Обертка
    /// </summary>
    [ComVisible(false)]
    internal delegate object PrepareHandler(object value, bool rbound);

    /// <summary>
    /// Тип границы
    /// </summary>
    [ComVisible(false)]
    [Flags]
    internal enum RangeType
    {
        /// <summary>
        /// Each value is a distinct bit, so kinds can be combined: Null | Single is 5.
        /// </summary>
        Nothing = 0,
        Null = 1,
        NotNull = 2,
        Single = 4,
        Range = 8,
        LessOrEqual = 16,
        GreatOrEqual = 32
    }
}
