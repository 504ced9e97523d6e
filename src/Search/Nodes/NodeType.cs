/*
 * Internal enum of query tree node kinds; Undefine is zero, so a default-initialized value reads
 * as Undefine.
 */
namespace Search.Nodes
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Тип узла
    /// </summary>
    [ComVisible(false)]
    internal enum NodeType
    {
        Undefine = 0,
        Query,
        Select,
        From,
        Entity,
        Column,
        Where,
        Having,
        OrderBy,
        Operator,
        Operand
    }
}
