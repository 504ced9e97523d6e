namespace Briraria.Delo.Utils
{
    /// <summary>
    /// Набор пар ключ-значение (параметры запроса)
    /// </summary>
    public interface IKVP
    {
        string this[string key] { get; }
    }
}
