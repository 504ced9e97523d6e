using System;

namespace Briraria.Delo.DB;

/// <summary>
/// Класс содержит информацио об исключении для ошибок из БД.
/// Создается в процессе парсинга исключений, или пользователем в случае обработки бизнес ошибок.
/// Потенциально может храниться в Data.
/// </summary>
[Serializable]
public class DBExceptionInfo
{
    /// <summary>
    /// Ключ, по которому хранится экземпляр DBExceptionInfo в Exception.Data.
    /// </summary>
    public const string COMMON_DB_EXCEPTION_INFO = "COMMON_DB_EXCEPTION_INFO";

    /// <summary>
    /// Ошибка бизнес логики.
    /// </summary>
    public bool IsDeloLogic { get; internal set; }

    /// <summary>
    /// Ошибка первичного ключа.
    /// </summary>
    public bool IsPrimaryKey { get; internal set; }

    /// <summary>
    /// Ошибка внешнего ключа.
    /// </summary>
    public bool IsForeignKey { get; internal set; }

    /// <summary>
    /// Можно повторить запрос и вероятно выполнить его без ошибки.
    /// </summary>
    public bool IsRetriable { get; internal set; }

    /// <summary>
    /// Сообщение об ошибке для пользователя
    /// </summary>
    public string UserMessage { get; internal set; }

    /// <summary>
    /// Универсальный парсинг параметров исключения, который не зависит от сервера. Например, можно будет читать параметры исключения на стороне клиента.
    /// </summary>
    public static DBExceptionInfo GetCommonDbException(Exception exception)
    {
        // Returns null when nothing is stored under this key or when the stored value is another
        // type, so callers must handle null. A null exception argument throws here. Only the key
        // and type are checked, so any side that can read Data can recover the info.
        return exception.Data[COMMON_DB_EXCEPTION_INFO] as DBExceptionInfo;
    }
}
