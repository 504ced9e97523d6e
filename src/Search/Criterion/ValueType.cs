namespace Search.Criterion
{
    using System.Data.Common;
    using System.Runtime.InteropServices;

    using Briraria.Delo.DB;

    using Search.Nodes;

    /// <summary>
    /// коды Search.Nodes.OperatorType
    /// и методы для Search.Nodes.ValueNode
    /// </summary>
    [ComVisible(false)]
    [System.Flags]
    internal enum ValueType : uint     // lang values
    {
        /// <summary>
        /// Bit flags: a value may be combined, for example Single | UpperCase is 33.
        /// </summary>
        None = 0,
        Single = 1,        // bit 0
        Many = 2,        // bit 1
        Like = 4,        // bit 2  // like 'x%'
        Null = 8,        // bit 3
        Range = 16,       // bit 4
        UpperCase = 32,       // bit 5  // значение из одного параметра подвергается upper
        LowerCase = 64,       // bit 6  // значение из одного параметра подвергается lower
        /// <summary>
        /// The Data variants apply the case function to the database column, while the plain
        /// variants apply it to the parameter value.
        /// </summary>
        UpperCaseData = 128,      // bit 7  // upper из запроса в базу
        LowerCaseData = 256,      // bit 8  // lower из запроса в базу
        Enum = 512,      // bit 9
        EmbeddedExpr = 1024,     // bit 10 // критерии встраиваемого типа
        Text = 2048      // bit 11
    }
}
