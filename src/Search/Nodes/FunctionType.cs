/*
 * Internal enum of query function kinds.
 */
namespace Search.Nodes
{
    using System;
    using System.Runtime.InteropServices;

    [ComVisible(false)]
    internal enum FunctionType
    {
        /// <summary>
        /// Aggregates are numbered after 0x100, so Count is 0x101 and Max is 0x105.
        /// </summary>
        None = 0, Upper, Lower, Convert, Decode, Day, Month, Year, Now, AggregateClause = 0x100,
        Count = AggregateClause + 1,
        Sum,
        Avg,
        Min,
        Max
    }
}
