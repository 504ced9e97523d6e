namespace Briraria.Delo.Common
{
    /// <summary>
    /// Состояния сущности
    /// </summary>
    public enum EntityStateEnum
    {
        /// <summary>
        /// Не менялась
        /// </summary>
        Unchanged = 0,

        /// <summary>
        /// Добавлена
        /// </summary>
        Added,

        /// <summary>
        /// Изменена
        /// </summary>
        Modified,

        /// <summary>
        /// Удалена
        /// </summary>
        Deleted
    }
}
