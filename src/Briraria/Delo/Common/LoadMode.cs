namespace Briraria.Delo.Common
{
    using System;
    using System.Data.Common;

    /// <summary>
    /// The mode sets how much is loaded: Count and Exist need only a number or a flag, not rows.
    /// </summary>
    public enum LoadMode
    {
        Full,
        Short,
        Table,
        Count,
        Exist,
        /// <summary>
        /// Только ссылки (ключи); сущности затем загружаются по ним через кэш.
        /// </summary>
        Refs,
        Default = Full,
    }

    /// <summary>
    /// Обработчик результата выполнения команды
    /// </summary>
    /// <param name="reader"></param>
    /// <param name="resultNames"></param>
    public delegate void TakeResult (DbDataReader reader, string[] resultNames);

    /// <summary>
    /// Флаги сериализации в xml
    /// </summary>
    [Flags]
    [Obsolete("Использовать XmlSerializationFlags из Briraria.Delo.Utils.Xml")]
    public enum XmlSerializationFlags
    {
        /// <summary>
        /// Flag values are powers of two so they can be combined with bitwise OR.
        /// </summary>
        None = 0,
        Indent = 1,
        RemoveUnsupportedChars = 2,
    }
}
