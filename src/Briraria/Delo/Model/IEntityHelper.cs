namespace Briraria.Delo.Model
{
    public interface IEntityHelper
    {
        /// <summary>
        /// Checked before the entity is shown to the user.
        /// </summary>
        bool CanView();

        /// <summary>
        /// для сохранения доп. таблиц
        /// в MDPDocHlp проверяет:
        /// - если работаем на уровне документа (главный) то ставит в номенклатуру минимальный DEPART_IND
        /// - сохраняет номенклатуру.
        /// </summary>
        /// <returns>true:сохранить, false:отменить сохранение</returns>
        bool BeforeSave();

        /// <summary>
        /// Text explaining the last refusal, for example when BeforeSave returns false.
        /// </summary>
        string LastMessage { get; }
    }
}
#pragma warning restore SA1200 // Using directives should be placed correctly
