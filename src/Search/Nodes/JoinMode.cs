namespace Search.Nodes
{
    using Search.Criterion;

    /// <summary>
    /// Тип узла: множества
    /// </summary>
    internal enum JoinMode
    {
        AnsiSQL,
        /// <summary>
        /// Specific is used for decorators that need ON as a separate node.
        /// </summary>
        Specific //декораторы для которых имеет смысл выделять on в отдельный узел
    }
}
