namespace Search.Nodes
{
    using System;
    using System.Runtime.InteropServices;

    [ComVisible(false)]
    internal enum OperatorType
    {
        Undefine = 0,
        And,
        Or,
        Union,
        UnionAll,
        InnerJoin,
        LeftJoin,
        RightJoin,
        On,
        Equal,
        List,
        Between,
        Less,
        LessEqual,
        Great,
        GreatEqual,
        /// <summary>
        /// Operators below here come in pairs with negated forms further down.
        /// </summary>
        Range,       // для критерия многозначная граница
        InSubQuery,  // in или not in : запрос
        Exists,      // exists или not exists
        Like,
        IsNull,
        IsNotNull,
        // -------------
        // Таких операторов нет. Нужно из них образовать обычные выражения
        // -------------
        NotBetween,
        NoEqual,
        NotLike,
        NotList,
        NotInSubQuery,
        NotExists,
        // обычное выражение = значение
        EmbeddedExpr
    }
}
