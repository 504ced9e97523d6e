namespace Briraria.Delo.OData
{
    using Briraria.Delo.Common;

    /// <summary>
    /// Запись протокола. Очень упрощенный механизм использования отдельной БД.
    /// </summary>
    [System.Obsolete("чтобы не падало")]
    public interface IExtProtWriter
    {
        /// <summary>
        /// Записать положительный результат.
        /// </summary>
        void Success(Changes changes);

        /// <summary>
        /// Записать отрицательный результат.
        /// </summary>
        void Fail(Changes changes, string comment);
    }
}
#pragma warning restore SA1200 // Using directives should be placed correctly
