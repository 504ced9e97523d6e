namespace Search.Utils
{
    using System;

    /// <summary>
    /// Тип токена
    /// </summary>
    [Flags]
    internal enum TokenType
    {
        /// <summary>
        /// Flags, so a token may carry several kinds at once, for example Not with Null.
        /// </summary>
        Undefined = 0,
        Phrase = 1,
        Word = 2,
        And = 4,
        Or = 8,
        Prefix = 16,
        Null = 32,
        Not = 64,
        Eot = 128,
        NotNull = 256,
        /// <summary>
        /// Tokens that may start a value condition; Not negates the token after it.
        /// </summary>
        Known = Phrase | Word | Prefix | Not,
        /// <summary>
        /// Tokens that test for an absent (SQL NULL) value.
        /// </summary>
        Unknown = Null | NotNull
    }
}
