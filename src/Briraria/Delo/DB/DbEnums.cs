/*
 * Enumerations for database commands: the command kind, the data type of a parameter and each
 * parameter's kind, plus two internal search-dictionary enums for column containers and join
 * kinds.
 */
namespace Briraria.Delo.DB
{
    using System.Collections.Generic;
    using System.Data.Common;

    /// <summary>
    /// Тип команды
    /// </summary>
    public enum CmdType
    {
        /// <summary>
        /// Members take implicit values from zero: Text is 0, Proc 1, Clr 2, so inserting a member
        /// shifts the values after it.
        /// </summary>
        Text,
        Proc,
        Clr
    }

    /// <summary>
    /// Тип данных параметра
    /// </summary>
    public enum DataType
    {
        Bin,
        Blob,
        Clob,
        Date,
        Decimal,
        Int,
        String,
        Long
    }

    /// <summary>
    /// Вид параметра
    /// </summary>
    public enum ParamType
    {
        In,
        Out,
        InOut,
        ReturnValue,
        Inc,
        Sort,
        Context
    }
}

namespace Search.Dictionary
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Куда входит столбец
    /// </summary>
    internal enum EntityType
        {
        PersistanceTable,
        View,
        LocalTemporaryTable,
        GlobalTemporaryTable
    }

    [ComVisible(false)]
    internal enum JoinType
    {
        Inner,
        Outer
    }
}
