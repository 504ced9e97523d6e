namespace Briraria.Delo.WebControls
{
    /// <summary>
    /// Фильтр сущности
    /// </summary>
    public delegate bool Filter(object entity, Arguments args);

    /// <summary>
    /// Ключ сортировки сущности
    /// </summary>
    public delegate object SortKey(object entity, string expression);
}
