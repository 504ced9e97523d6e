namespace Briraria.Delo.App
{
    /// <summary>
    /// Бросать исключение, когда не указаны значения критерич
    /// </summary>
    public class ThrowEmptyCritException
    {
        /// <summary>
        /// Бросать исключение
        /// </summary>
        public bool Throw { get; set; }
    }

    /// <summary>
    /// Values are matched by name or ordinal elsewhere, so new members go at the end to keep the
    /// existing ordinals stable.
    /// </summary>
    enum AuthType
    {
        OS,
        NATIVE,
        HEX,
        NONE
    }
}
